using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NGCommRSM
{
  /// <summary>
  /// Defines the collection of registered hosts, by IP address.
  /// Enumerates over a copy, so that callers may remove nodes while iterating.
  /// </summary>
  internal class ManagedNodeCollection : IEnumerable<KeyValuePair<IPAddress, ManagedNode>>
  {
    private static object syncObject = new object();
    // singleton
    private static ManagedNodeCollection instance = null;
    private Dictionary<IPAddress, ManagedNode> dictionary;

    private ManagedNodeCollection()
    {
      dictionary = new Dictionary<IPAddress, ManagedNode>();
    }

    public static ManagedNodeCollection Instance()
    {
      lock (syncObject)
      {
        if (instance == null)
        {
          instance = new ManagedNodeCollection();
        }
      }
      return instance;
    }

    /// <summary>
    /// The lock of this collection, for callers that make several calls in one go
    /// </summary>
    public object SyncObject
    {
      get { return syncObject; }
    }

    public bool GetNode(IPAddress ipAddress, out ManagedNode node)
    {
      lock (syncObject)
      {
        return dictionary.TryGetValue(ipAddress, out node);
      }
    }

    public void AddNode(ManagedNode node)
    {
      lock (syncObject)
      {
        dictionary[node.IpAddress] = node;
      }
    }

    public bool Remove(IPAddress ipAddress)
    {
      lock (syncObject)
      {
        return dictionary.Remove(ipAddress);
      }
    }

    public void RemoveAll()
    {
      lock (syncObject)
      {
        dictionary.Clear();
      }
    }

    public IPAddress[] GetKeys()
    {
      lock (syncObject)
      {
        return dictionary.Keys.ToArray();
      }
    }

    public IEnumerator<KeyValuePair<IPAddress, ManagedNode>> GetEnumerator()
    {
      List<KeyValuePair<IPAddress, ManagedNode>> snapshot;
      lock (syncObject)
      {
        snapshot = dictionary.ToList();
      }
      return snapshot.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
