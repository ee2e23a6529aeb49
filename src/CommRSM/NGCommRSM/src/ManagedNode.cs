using System.Net;
using System.Management;
using System.Collections.Generic;
using System.Linq;

namespace NGCommRSM
{
  /// <summary>
  /// Defines a registered host: its WMI connection and event watchers, and the scanners found on it (by scanner Key)
  /// </summary>
  internal class ManagedNode
  {
    public ManagedNode(IPAddress ipAddress)
    {
      this.ipAddress = ipAddress;
      this.scanners = new Dictionary<string, IScanner>();
    }

    public IPAddress IpAddress
    {
      get { return ipAddress; }
    }

    public ManagementScope MgmtScope
    {
      get { return mgmtScope; }
      set { mgmtScope = value; }
    }

    public ConnectionOptions MgmtOptions
    {
      get { return mgmtOptions; }
      set { mgmtOptions = value; }
    }

    public ManagementEventWatcher DiscoveryEventWatcher
    {
      get { return discoveryEventWatcher; }
      set { discoveryEventWatcher = value; }
    }

    public ManagementEventWatcher FirmwareUpdateEventWatcher
    {
      get { return firmwareUpdateEventWatcher; }
      set { firmwareUpdateEventWatcher = value; }
    }

    public string DriverVersion
    {
      get { return driverVersion; }
      set { driverVersion = value; }
    }

    public int ErrorCount
    {
      get { return errorCount; }
      set { errorCount = value; }
    }

    /// <summary>
    /// Lock held by callers around a discovery on this node and its update
    /// </summary>
    public object SyncObject
    {
      get { return syncObject; }
    }

    public void AddScanner(IScanner scanner)
    {
      lock (syncObject)
      {
        scanners[scanner.Key] = scanner;
      }
    }

    public void RemoveScanner(IScanner scanner)
    {
      lock (syncObject)
      {
        scanners.Remove(scanner.Key);
      }
    }

    public void ClearScanners()
    {
      lock (syncObject)
      {
        scanners.Clear();
      }
    }

    public bool Contains(IScanner scanner)
    {
      lock (syncObject)
      {
        return scanners.ContainsKey(scanner.Key);
      }
    }

    public IScanner[] GetScanners()
    {
      lock (syncObject)
      {
        return scanners.Values.ToArray();
      }
    }

    /// <summary>
    /// After a cradle has been removed: when no cradle (STB4278, STB3578) remains on this node, its cordless
    /// bluetooth scanners (4278, 3578 families) have no cradle left, so they are removed from the node and
    /// added to the detached list (unless already in it)
    /// </summary>
    public void RemoveUncoupledBluetoothScanners(ref List<IScanner> detached)
    {
      lock (syncObject)
      {
        if (scanners.Values.Any(s => IsCradle(s)))
        {
          return;
        }

        List<IScanner> uncoupled = scanners.Values.Where(s => s.Model.Contains(RsmCommunicationManager.SCNR_FAM_4278) ||
                                                              s.Model.Contains(RsmCommunicationManager.SCNR_FAM_3578)).ToList();
        foreach (IScanner scanner in uncoupled)
        {
          scanners.Remove(scanner.Key);
          if (!detached.Exists(s => s.Key == scanner.Key))
          {
            detached.Add(scanner);
          }
        }
      }
    }

    private static bool IsCradle(IScanner scanner)
    {
      return scanner.Model.StartsWith(RsmCommunicationManager.SCNR_FAM_STB4278) ||
             scanner.Model.StartsWith(RsmCommunicationManager.SCNR_FAM_STB3578);
    }

    #region private members

    private IPAddress ipAddress;
    private ManagementScope mgmtScope;
    private ConnectionOptions mgmtOptions;
    private ManagementEventWatcher discoveryEventWatcher;
    private ManagementEventWatcher firmwareUpdateEventWatcher;
    private string driverVersion;
    private int errorCount;
    private object syncObject = new object();
    private Dictionary<string, IScanner> scanners;

    #endregion
  }
}
