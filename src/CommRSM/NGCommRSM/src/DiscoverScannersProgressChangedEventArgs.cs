using System;
using System.ComponentModel;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the progress of a scanner discovery: the host just searched, the scanners found on it, and the error if it failed
  /// </summary>
  public class DiscoverScannersProgressChangedEventArgs : ProgressChangedEventArgs
  {
    public DiscoverScannersProgressChangedEventArgs(string host, Exception error, IScanner[] scanners, int progressPercentage, object userState)
      : base(progressPercentage, userState)
    {
      this.host = host;
      this.error = error;
      this.scanners = scanners;
    }

    public string Host
    {
      get { return host; }
    }

    public Exception Error
    {
      get { return error; }
    }

    public IScanner[] Scanners
    {
      get { return scanners; }
    }

    #region private members

    private string host;
    private Exception error;
    private IScanner[] scanners;

    #endregion
  }
}
