/*
 * Holds a target scanner and a query string behind the read-only IScannerQuery view. The scanner
 * is fixed by the constructor, while the query stays null until SetQuery is called and can be
 * replaced any number of times.
 */
namespace NGCommRSM
{
  /// <summary>
  /// Defines method invocation parameters
  /// </summary>
  public class ScannerQuery : IScannerQuery
  {
    public ScannerQuery(IScanner scanner)
    {
      this.scanner = scanner;
    }

    public void SetQuery(string query)
    {
       this.query = query;
    }

    #region IScannerMethod Members

    public IScanner Scanner
    {
      get
      {
        return this.scanner;
      }
    }

    public string Query
    {
      get
      {
        return this.query;
      }
    }       
    #endregion

    #region private members

    private IScanner scanner;    
    private string query;

    #endregion
}
}
