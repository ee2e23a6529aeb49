using System;
using System.ComponentModel;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the progress of an operation on scanners: the response of one scanner, and the error if it failed
  /// </summary>
  public class RsmProgressChangedEventArgs : ProgressChangedEventArgs
  {
    public RsmProgressChangedEventArgs(int progressPercentage, object userState, IScannerResponse response)
      : this(progressPercentage, userState, response, null)
    {
    }

    public RsmProgressChangedEventArgs(int progressPercentage, object userState, IScannerResponse response, Exception error)
      : base(progressPercentage, userState)
    {
      this.response = response;
      this.error = error;
    }

    public IScannerResponse Response
    {
      get { return response; }
    }

    public Exception Error
    {
      get { return error; }
    }

    #region private members

    private IScannerResponse response;
    private Exception error;

    #endregion
  }
}
