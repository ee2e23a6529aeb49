using System;
using System.ComponentModel;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the progress of registering hosts: the host just done, and the error if it failed
  /// </summary>
  public class RegisterHostsProgressChangedEventArgs : ProgressChangedEventArgs
  {
    public RegisterHostsProgressChangedEventArgs(string host, Exception error, int progressPercentage, object userState)
      : base(progressPercentage, userState)
    {
      this.host = host;
      this.error = error;
    }

    public string Host
    {
      get { return host; }
    }

    public Exception Error
    {
      get { return error; }
    }

    #region private members

    private string host;
    private Exception error;

    #endregion
  }
}
