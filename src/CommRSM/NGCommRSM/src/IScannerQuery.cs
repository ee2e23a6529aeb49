/*
 * Read-only pairing of a target scanner with its query text.
 */
namespace NGCommRSM
{
  public interface IScannerQuery
  {
    IScanner Scanner { get; }
    string Query { get; }    
  }
}
