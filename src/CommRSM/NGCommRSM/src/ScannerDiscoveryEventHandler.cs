namespace NGCommRSM
{
  /// <summary>
  /// Event handler attached by app to be notified of device arrivals and removals
  /// </summary>
  public delegate void ScannerDiscoveryEventHandler(object sender, DiscoveryArgs e);
}
