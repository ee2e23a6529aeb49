/*
 * Kinds of operation a Scanner can record as its LastOperation.
 */
namespace NGCommRSM
{
  public enum OperationPerformed
  {
    non     = 0,
    config  = 1,
    firmware= 2,
    asset_info=3,
    comb    = 4
  }
}
