/*
 * Delegate type for handlers of scanner discovery progress changes.
 */
namespace NGCommRSM
{
  public delegate void DiscoverScannersProgressChangedEventHandler(object sender, DiscoverScannersProgressChangedEventArgs e);
}
