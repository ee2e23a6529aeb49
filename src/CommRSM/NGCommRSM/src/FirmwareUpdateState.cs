using System;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the progress of a firmware update of one scanner, as its firmware update events report it
  /// </summary>
  internal class FirmwareUpdateState : ICloneable
  {
    // most software components a firmware file holds
    private const int MAX_COMPONENTS = 16;

    public FirmwareUpdateState(IScanner scanner, AsyncCallState callState)
    {
      this.scanner = scanner;
      this.callState = callState;
      this.state = FirmwareUpdateStateValues.Initial;
      this.status = ResponseStatusValues.Default;
      this.compSizes = new int[MAX_COMPONENTS];
    }

    public IScanner Scanner
    {
      get { return scanner; }
    }

    public AsyncCallState CallState
    {
      get { return callState; }
    }

    public FirmwareUpdateStateValues State
    {
      get { return state; }
      set { state = value; }
    }

    public ResponseStatusValues Status
    {
      get { return status; }
      set { status = value; }
    }

    public int TotalBlocks
    {
      get { return totalBlocks; }
      set { totalBlocks = value; }
    }

    public int DownloadedBlocks
    {
      get { return downloadedBlocks; }
      set { downloadedBlocks = value; }
    }

    public int CompCount
    {
      get { return compCount; }
      set { compCount = value; }
    }

    /// <summary>
    /// Size in blocks of each downloaded software component, by component index
    /// </summary>
    public int[] CompSizes
    {
      get { return compSizes; }
    }

    /// <summary>
    /// A copy of this state with its own component sizes, to be queued while this one goes on changing
    /// </summary>
    public object Clone()
    {
      FirmwareUpdateState clone = (FirmwareUpdateState)MemberwiseClone();
      clone.compSizes = (int[])compSizes.Clone();
      return clone;
    }

    public override string ToString()
    {
      return string.Format("Firmware update of scanner model:{0} serial:{1} state:{2} status:{3} blocks:{4}/{5} components:{6}",
        scanner.Model, scanner.SerialNumber, state, status, downloadedBlocks, totalBlocks, compCount);
    }

    #region private members

    private IScanner scanner;
    private AsyncCallState callState;
    private FirmwareUpdateStateValues state;
    private ResponseStatusValues status;
    private int totalBlocks;
    private int downloadedBlocks;
    private int compCount;
    private int[] compSizes;

    #endregion
  }
}
