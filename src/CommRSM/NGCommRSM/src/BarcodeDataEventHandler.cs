/*
 * Delegate type for handlers that receive barcode data arguments.
 */
namespace NGCommRSM
{
  public delegate void BarcodeDataEventHandler(object sender, BarcodeDataArgs e);
  
}
