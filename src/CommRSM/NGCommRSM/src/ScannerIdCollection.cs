using System.Collections.Generic;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the collection of CoreScanner ids of the local scanners, keyed by scanner Key (model + serial).
  /// The Key is what stays the same between the scanner of the plug-and-play event that brings the id, the one
  /// in the scanner collection and the one a caller passes in (which it may have made itself from model and
  /// serial, without id). Scanners without model and serial (HID keyboard host modes) all share the empty Key.
  /// </summary>
  internal class ScannerIdCollection
  {
    private static object syncObject = new object();
    // singleton
    private static ScannerIdCollection instance = null;
    private Dictionary<string, int> dictionary;

    private ScannerIdCollection()
    {
      dictionary = new Dictionary<string, int>();
    }

    public static ScannerIdCollection Instance()
    {
      lock (syncObject)
      {
        if (instance == null)
        {
          instance = new ScannerIdCollection();
        }
      }
      return instance;
    }

    public bool GetScannerId(IScanner scanner, out int scannerId)
    {
      lock (syncObject)
      {
        return dictionary.TryGetValue(scanner.Key, out scannerId);
      }
    }

    public void AddScannerId(IScanner scanner, int scannerId)
    {
      lock (syncObject)
      {
        dictionary[scanner.Key] = scannerId;
      }
    }

    public void RemoveScannerId(IScanner scanner)
    {
      lock (syncObject)
      {
        dictionary.Remove(scanner.Key);
      }
    }
  }
}
