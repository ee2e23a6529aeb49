/*
 * Holds one snapshot of a firmware update for the application: scanner, state, status and block
 * count are set at construction and only readable afterwards, so each progress report needs a new
 * instance. The class is internal and reaches callers only through IFirmwareUpdateResponse.
 */
namespace NGCommRSM
{
  /// <summary>
  /// Defines the progress of a firmware update as reported to the application
  /// </summary>
  internal class FirmwareUpdateResponse : IFirmwareUpdateResponse
  {
    public FirmwareUpdateResponse(IScanner scanner, FirmwareUpdateStateValues state, ResponseStatusValues status, int blockCount)
    {
      this.scanner = scanner;
      this.state = state;
      this.status = status;
      this.blockCount = blockCount;
    }

    #region IFirmwareUpdateResponse Members

    public IScanner Scanner
    {
      get { return scanner; }
    }

    public int BlockCount
    {
      get { return blockCount; }
    }

    public ResponseStatusValues Status
    {
      get { return status; }
    }

    public FirmwareUpdateStateValues State
    {
      get { return state; }
    }

    #endregion

    #region private members

    private IScanner scanner;
    private FirmwareUpdateStateValues state;
    private ResponseStatusValues status;
    private int blockCount;

    #endregion
  }
}
