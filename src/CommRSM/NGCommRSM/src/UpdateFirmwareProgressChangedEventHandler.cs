namespace NGCommRSM
{
  // defines delegate for UpdateFirmwareProgressChanged event
  public delegate void UpdateFirmwareProgressChangedEventHandler(object sender, UpdateFirmwareProgressChangedEventArgs e);
}
