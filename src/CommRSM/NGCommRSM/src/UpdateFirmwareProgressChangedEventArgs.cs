/*
 * Wraps one firmware update response in a progress event, alongside the percentage and caller's
 * state that the base progress event already carries.
 */
using System.ComponentModel;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the progress of a firmware update
  /// </summary>
  public class UpdateFirmwareProgressChangedEventArgs : ProgressChangedEventArgs
  {
    public UpdateFirmwareProgressChangedEventArgs(int progressPercentage, object userState, IFirmwareUpdateResponse response)
      : base(progressPercentage, userState)
    {
      this.response = response;
    }

    public IFirmwareUpdateResponse Response
    {
      get { return response; }
    }

    #region private members

    private IFirmwareUpdateResponse response;

    #endregion
  }
}
