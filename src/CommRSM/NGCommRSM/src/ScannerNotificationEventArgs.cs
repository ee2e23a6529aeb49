/*
 * Carries a notification about one scanner to handlers, identified by its numeric id and a
 * notification type code, both fixed at construction.
 */
using System;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the data of a scanner notification event
  /// </summary>
  public class ScannerNotificationEventArgs : EventArgs
  {
    public ScannerNotificationEventArgs(int scannerId, short notificationType)
    {
      this.scannerId = scannerId;
      this.notificationType = notificationType;
    }

    public int ScannerId
    {
      get { return scannerId; }
    }

    public short NotificationType
    {
      get { return notificationType; }
    }

    #region private members

    private int scannerId;
    private short notificationType;

    #endregion
  }
}
