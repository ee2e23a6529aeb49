/*
 * Carries a scanner arrival or removal to handlers; the library can replace the scanners through
 * SetScanners after construction, so the array handlers read may differ from the one passed in.
 */
using System;
using System.Text;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the data of a scanner arrival or removal event
  /// </summary>
  public class DiscoveryArgs : EventArgs
  {
    public DiscoveryArgs(DiscoveryStatusValues status, Scanner[] scanners)
    {
      this.status = status;
      this.scanners = scanners;
    }

    internal void SetScanners(IScanner[] scanners)
    {
      this.scanners = scanners;
    }

    public DiscoveryStatusValues Status
    {
      get { return status; }
    }

    public IScanner[] Scanners
    {
      get { return scanners; }
    }

    public override string ToString()
    {
      StringBuilder result = new StringBuilder(status.ToString());
      result.Append(":");
      // A null array throws here; an empty one gives only the status followed by a colon.
      foreach (IScanner scanner in scanners)
      {
        result.Append(string.Format(" {{model:{0} serial:{1} host:{2}}}", scanner.Model, scanner.SerialNumber, scanner.HostIpAddress));
      }
      return result.ToString();
    }

    #region private members

    private DiscoveryStatusValues status;
    private IScanner[] scanners;

    #endregion
  }
}
