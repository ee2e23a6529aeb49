namespace NGCommRSM
{
  /// <summary>
  /// Attach an handler for this event to be notified of firmware update progress
  /// </summary>
  public delegate void RsmProgressChangedEventHandler(object sender, RsmProgressChangedEventArgs e);
}
