/*
 * Holds the result of a scanner operation behind the read-only IScannerResponse view. The scanner
 * is fixed at construction, and SetResponse and SetStatus let the code filling it in change the
 * text and status afterwards. The one-argument constructor starts with empty text and Default (-1)
 * status, so an untouched response reads that way.
 */
using System.Linq;

namespace NGCommRSM
{
  /// <summary>
  /// Defines a response from an InvokeMethod operation
  /// </summary>
  class ScannerResponse : IScannerResponse
  {
    public ScannerResponse(IScanner scanner, string response, ResponseStatusValues status)
    {
      this.scanner = scanner;
      this.response = response;
      this.status = status;
    }

    public ScannerResponse(IScanner scanner)
      : this(scanner, string.Empty, ResponseStatusValues.Default)
    {
    }

    public void SetResponse(string response)
    {
      this.response = response;
    }

    public void SetStatus(ResponseStatusValues status)
    {
      this.status = status;
    }

    #region IScannerMethodResponse Members

    public IScanner Scanner
    {
      get
      {
        return this.scanner;
      }
    }

    public string Response
    {
      get
      {
        return this.response;
      }
    }

    public ResponseStatusValues Status
    {
      get
      {
        return this.status;
      }
    }
    #endregion

    #region private members

    private IScanner scanner;
    private string response;
    private ResponseStatusValues status;

    #endregion
}
}
