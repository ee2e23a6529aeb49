using System;
using System.Net;
using System.Threading;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the state of one asynchronous call: what it works on, how far it got and whether it was cancelled.
  /// The worker thread that runs the call is passed by the callers but not kept, as nothing reads it back.
  /// </summary>
  internal class AsyncCallState
  {
    public AsyncCallState(object userState, Thread thread)
    {
      this.userState = userState;
    }

    public AsyncCallState(object userState, Thread thread, IPAddress hostIpAddress)
      : this(userState, thread)
    {
      this.hostIpAddress = hostIpAddress;
    }

    public AsyncCallState(object userState, Thread thread, IPAddress startIpAddress, IPAddress endIpAddress)
      : this(userState, thread)
    {
      this.startIpAddress = startIpAddress;
      this.endIpAddress = endIpAddress;
    }

    public object UserState
    {
      get { return userState; }
    }

    /// <summary>
    /// Set by CancelAsync on the caller's thread, read by the worker thread
    /// </summary>
    public bool Cancelled
    {
      get { return cancelled; }
      set { cancelled = value; }
    }

    public bool FirmwareUpdateCalled
    {
      get { return firmwareUpdateCalled; }
      set { firmwareUpdateCalled = value; }
    }

    public IScanner[] Scanners
    {
      get { return scanners; }
      set { scanners = value; }
    }

    public IScannerQuery[] ScannerQueries
    {
      get { return scannerQueries; }
      set { scannerQueries = value; }
    }

    public IScannerAttributeValues[] ScannerAttributeValues
    {
      get { return scannerAttributeValues; }
      set { scannerAttributeValues = value; }
    }

    /// <summary>
    /// The host the call works on; for a range of hosts, the current one
    /// </summary>
    public IPAddress HostIpAddress
    {
      get { return hostIpAddress; }
      set { hostIpAddress = value; }
    }

    public IPAddress StartIpAddress
    {
      get { return startIpAddress; }
    }

    public IPAddress EndIpAddress
    {
      get { return endIpAddress; }
    }

    public int TotalCount
    {
      get { return totalCount; }
      set { totalCount = value; }
    }

    public int TriedCount
    {
      get { return triedCount; }
      set { triedCount = value; }
    }

    public string FirmwareFilePath
    {
      get { return firmwareFilePath; }
      set { firmwareFilePath = value; }
    }

    public bool BulkFirmwareDownload
    {
      get { return bulkFirmwareDownload; }
      set { bulkFirmwareDownload = value; }
    }

    public Exception Error
    {
      get { return error; }
      set { error = value; }
    }

    #region private members

    private object userState;
    private volatile bool cancelled;
    private bool firmwareUpdateCalled;
    private IScanner[] scanners;
    private IScannerQuery[] scannerQueries;
    private IScannerAttributeValues[] scannerAttributeValues;
    private IPAddress hostIpAddress;
    private IPAddress startIpAddress;
    private IPAddress endIpAddress;
    private int totalCount;
    private int triedCount;
    private string firmwareFilePath;
    private bool bulkFirmwareDownload;
    private Exception error;

    #endregion
  }
}
