/*
 * Read-only result of a scanner operation: scanner, response text and status.
 */
namespace NGCommRSM
{
  public interface IScannerResponse
  {    
    IScanner Scanner { get; }
    string Response { get; } 
    ResponseStatusValues Status { get; }
  }
}
