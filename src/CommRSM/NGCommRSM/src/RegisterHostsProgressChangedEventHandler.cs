namespace NGCommRSM
{
  // defines delegate for RegisterHostProgressChanged event
  public delegate void RegisterHostsProgressChangedEventHandler(object sender, RegisterHostsProgressChangedEventArgs e);
}
