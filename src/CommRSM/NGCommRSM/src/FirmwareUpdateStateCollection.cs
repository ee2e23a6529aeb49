/*
 * Keeps one process-wide table from scanner key to its firmware update state, created lazily by
 * Instance under the same lock that guards every read and write. Adding under an existing key
 * replaces the old state, so a second update of the same scanner takes over its entry.
 */
using System.Collections.Generic;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the collection of firmware updates under way, by scanner Key
  /// </summary>
  internal class FirmwareUpdateStateCollection
  {
    private static object syncObject = new object();
    // singleton
    private static FirmwareUpdateStateCollection instance = null;
    private Dictionary<string, FirmwareUpdateState> dictionary;

    private FirmwareUpdateStateCollection()
    {
      dictionary = new Dictionary<string, FirmwareUpdateState>();
    }

    public static FirmwareUpdateStateCollection Instance()
    {
      lock (syncObject)
      {
        if (instance == null)
        {
          instance = new FirmwareUpdateStateCollection();
        }
      }
      return instance;
    }

    public bool AddValue(string key, FirmwareUpdateState value)
    {
      lock (syncObject)
      {
        dictionary[key] = value;
        // Returns true whether the entry was new or replaced.
        return true;
      }
    }

    public bool GetValue(string key, out FirmwareUpdateState value)
    {
      lock (syncObject)
      {
        return dictionary.TryGetValue(key, out value);
      }
    }

    public bool RemoveValue(string key)
    {
      lock (syncObject)
      {
        // False when no state was stored under the key.
        return dictionary.Remove(key);
      }
    }

    public bool Contains(string key)
    {
      lock (syncObject)
      {
        return dictionary.ContainsKey(key);
      }
    }
  }
}
