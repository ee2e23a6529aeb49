using System;

namespace NGCommRSM
{
  /// <summary>
  /// Defines Enum for firmware update state values
  /// </summary>
  public enum FirmwareUpdateStateValues
  {
    /// <summary>
    /// WMI event Type numbers are cast straight to this enum, so these values must not change.
    /// </summary>
    Invalid           = -1,
    Initial           = 0,
    SessionStarted    = 1,
    DownloadStarted   = 2,
    DownloadInProgress= 3,
    DownloadEnded     = 12,
    SessionEnded      = 11,
    Error             = 100,
    Aborted           = 200
  }
}
