using System.Management;
using System.Collections.Generic;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the collection of WMI objects of remote scanners. A management object belongs to the scope of its
  /// host, so it is keyed by the scanner's host address and Key (model + serial): the same scanner model and serial
  /// on two hosts are two entries.
  /// </summary>
  internal class ScnrMgmtObjectCollection
  {
    private static object syncObject = new object();
    // singleton
    private static ScnrMgmtObjectCollection instance = null;
    private Dictionary<string, ManagementObject> dictionary;

    private ScnrMgmtObjectCollection()
    {
      dictionary = new Dictionary<string, ManagementObject>();
    }

    public static ScnrMgmtObjectCollection Instance()
    {
      lock (syncObject)
      {
        if (instance == null)
        {
          instance = new ScnrMgmtObjectCollection();
        }
      }
      return instance;
    }

    public bool Get(IScanner scanner, out ManagementObject mgmtObject)
    {
      lock (syncObject)
      {
        return dictionary.TryGetValue(CreateKey(scanner), out mgmtObject);
      }
    }

    /// <summary>
    /// Adds the object of the scanner, or replaces the one it had
    /// </summary>
    public void Add(IScanner scanner, ManagementObject mgmtObject)
    {
      lock (syncObject)
      {
        dictionary[CreateKey(scanner)] = mgmtObject;
      }
    }

    public void Remove(IScanner scanner)
    {
      lock (syncObject)
      {
        dictionary.Remove(CreateKey(scanner));
      }
    }

    private static string CreateKey(IScanner scanner)
    {
      return scanner.HostIpAddress + "/" + scanner.Key;
    }
  }
}
