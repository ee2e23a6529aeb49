/*
 * One shared registry of discovered Scanner objects keyed by Scanner.Key, created on the first
 * Instance call. Every method holds the same static lock while it touches the dictionary, so
 * concurrent adds, removals and lookups never overlap. Adding a key that is already present swaps
 * in the new scanner when the host address objects differ. Removal needs the stored and given
 * addresses to be equal by value, so a removal reported from a host other than the stored one
 * leaves the entry alone.
 */
using Microsoft.Win32;
using System.Management;
using System.Collections.Generic;
using System.Linq;

namespace NGCommRSM
{    
  class ScannerCollection
  {
    private static object syncObject = new object();
    // singleton
    private static ScannerCollection instance = null;

    private Dictionary<string, Scanner> dictionary;       

    private ScannerCollection()
    {
      dictionary = new Dictionary<string, Scanner>();      
    }
    
    public static ScannerCollection Instance()
    {
      lock (syncObject)
      {
        if (instance == null)
        {
          instance = new ScannerCollection();
        }
      }
      return instance;
    }

    public void AddScanner(Scanner scanner)
    {
      lock (syncObject)
      {
        // first discovered host IP will be in collection and will be replaced if 
        // there is another device of the same model and serial number connected
        bool contains = dictionary.ContainsKey(scanner.Key);
        if (!contains)
        {
          dictionary.Add(scanner.Key, scanner);          
        }
        else
        {
          Scanner _scanner;
          if (dictionary.TryGetValue(scanner.Key, out _scanner))
          {
            // IPAddress has no == or != overload, so this compares object references: the stored
            // entry is replaced unless both scanners hold the very same IPAddress instance.
            if (_scanner.HostIpAddress != scanner.HostIpAddress)
            {
                dictionary.Remove(scanner.Key);
                dictionary.Add(scanner.Key, scanner);
            }
          }
          
        }
          
      }
    }   
          
    /// <summary>
    /// Removes only when the stored scanner's host address equals the given one by value; a missing
    /// key or a different host returns false, and a null Key makes TryGetValue throw.
    /// </summary>
    public bool RemoveScanner(IScanner scanner)
    {
      bool removed = false;
      lock (syncObject)
      {
          Scanner _scanner;
          bool contains = dictionary.TryGetValue(scanner.Key, out _scanner);
          if (contains)
          {
              if (_scanner.HostIpAddress.Equals(scanner.HostIpAddress))
              {
                  removed = dictionary.Remove(scanner.Key);
              }
          }
      }
      return removed;
    }
      
    /// <summary>
    /// Linear scan of all values; with duplicate ids, which one comes back depends on dictionary
    /// order, and no match returns false with scanner set to null.
    /// </summary>
    public bool GetScanner(int id, out Scanner scanner)
    {      
        lock (syncObject)
        {
            scanner = dictionary.Values.FirstOrDefault(s => s.Id == id);
        }
        return (scanner != null);
    }

    public bool GetScanner(string key, out Scanner scanner)
    {
        bool result = false;
        lock (syncObject)
        {
            result = dictionary.TryGetValue(key, out scanner);
        }
        return result;
    }

    /// <summary>
    /// For the empty key, the stored entry is returned only when its Id matches currentScanner's;
    /// otherwise currentScanner comes back with false, so different scanners that share a blank key
    /// are not mixed up. Any other key is a plain lookup.
    /// </summary>
    public bool GetScannerEx(string key, Scanner currentScanner, out Scanner scanner)
    {
        bool result = false;
        lock (syncObject)
        {
            if (key == "" && dictionary.ContainsKey(""))
            {
                if (dictionary[""].Id == currentScanner.Id)
                {
                    result = dictionary.TryGetValue(key, out scanner);
                }
                else
                {
                    result = false;
                    scanner = currentScanner;
                }
            }
            else
            {
                result = dictionary.TryGetValue(key, out scanner);
            }
        }
        return result;
    }     
     
    public bool Contains(string key)
    {
      bool contains;
      lock (syncObject)
      {
        contains = dictionary.ContainsKey(key);
      }
      return contains;
    }     
  }
}
