/*
 * Keeps one process-wide map from any key object to an AsyncCallState, so state stored when a call
 * starts can be found and dropped later. Instance creates the single collection on first use under
 * a static lock, and the add, get and remove methods take that same lock, so dictionary accesses
 * never overlap. A null key makes the dictionary throw ArgumentNullException; each method catches
 * it, logs the message and stack trace through the manager, and reports false instead of throwing.
 */
using System;
using System.Collections.Generic;

namespace NGCommRSM
{   
  class AsyncCallStateCollection
  {
    private static object syncObject = new object();
    // singleton
    private static AsyncCallStateCollection instance = null;
    private Dictionary<object, AsyncCallState> dictionary;

    private AsyncCallStateCollection()
    {
      dictionary = new Dictionary<object, AsyncCallState>();
    }

    public static AsyncCallStateCollection Instance()
    {
      lock (syncObject)
      {
        if (instance == null)
        {
          instance = new AsyncCallStateCollection();
        }
      }
      return instance;
    }
    
    public bool AddValue(object key, AsyncCallState value)
    {
      lock (syncObject)
      {        
          try
          {
            // The indexer overwrites an existing entry instead of throwing, so adding the same key
            // twice keeps the last value and still returns true.
            dictionary[key] = value;
            return true;
          }
          catch (ArgumentNullException ex)
          {
              RsmCommunicationManager.Instance().Log(ex.Message);
              RsmCommunicationManager.Instance().Log(ex.StackTrace);
              return false;
          }   
      }
    } 
   
    public bool GetValue(object key, out AsyncCallState value)
    {
        bool result = false;
        lock (syncObject)
        {            
            try
            {
                result = dictionary.TryGetValue(key, out value);
            }
            catch (ArgumentNullException ex)
            {
                value = null;
                RsmCommunicationManager.Instance().Log(ex.Message);
                RsmCommunicationManager.Instance().Log(ex.StackTrace);
            }   
        }
      return result;
    }

    public bool RemoveValue(object key)
    {
        bool result = false;
        lock (syncObject)
        {
            try
            {
                result = dictionary.Remove(key);
            }
            catch (ArgumentNullException ex)
            {
                RsmCommunicationManager.Instance().Log(ex.Message);
                RsmCommunicationManager.Instance().Log(ex.StackTrace);
            }         
    }
        return result;
    }     
  }
}
