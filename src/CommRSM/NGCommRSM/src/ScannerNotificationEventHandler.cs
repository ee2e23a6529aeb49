using System.Management;

namespace NGCommRSM
{
    /// <summary>
    /// Attach an handler for this event to be notified of device events
    /// </summary>
    public delegate void ScannerNotificationEventHandler(object sender, ScannerNotificationEventArgs e);
}
