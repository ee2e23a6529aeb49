/*
 * Read-only view of a firmware update's scanner, block count, status and state.
 */
namespace NGCommRSM
{
  public interface IFirmwareUpdateResponse
  {
    IScanner Scanner { get; }
    int BlockCount { get; }
    ResponseStatusValues Status { get; }
    FirmwareUpdateStateValues State { get; }
  }
}
