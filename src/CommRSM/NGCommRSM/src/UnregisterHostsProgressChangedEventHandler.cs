namespace NGCommRSM
{
  // defines UnregisterHostProgressChanged event handler
  public delegate void UnregisterHostsProgressChangedEventHandler(object sender, UnregisterHostsProgressChangedEventArgs e);
}
