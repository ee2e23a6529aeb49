/*
 * Turns WMI scanner arrival and removal events from one host into DiscoveryArgs on the manager's
 * shared discovery queue. Each event builds a new Scanner from the trimmed serial and part number,
 * wraps it in a one-element array, and picks found or lost from the Status text; a lost device is
 * also removed from ScnrMgmtObjectCollection. The item is enqueued under discoveryEventQueueSync
 * and the notifier is set afterwards, so a consumer woken by it finds the item already in the
 * queue.
 */
using System;
using System.Net;
using System.Management;
using System.Collections.Generic;
using System.Threading;


namespace NGCommRSM
{
  class WmiDiscoveryEventsHandler
  {
    /// <summary>
    /// Stamped on every Scanner this handler creates and used to decide whether the local-host skip
    /// applies.
    /// </summary>
    private IPAddress hostIpAddress;
    // hostIpAddress : needed for core scanner
    public WmiDiscoveryEventsHandler(IPAddress hostIpAddress)
    {
        this.hostIpAddress = hostIpAddress;
    }
    /// <summary>
    /// The skip depends on CoreScanner being open when the event arrives, so local events that come
    /// before InitCoreScanner succeeds, or after CloseCoreScanner, are still queued here.
    /// </summary>
    public void EventArrived(object sender, EventArrivedEventArgs e)
    {
        // RSM scanners when external to the host and Core scanner events are both handled by CoreScanner API
        if (RsmCommunicationManager.IsCoreScannerAvailable() 
            && RsmCommunicationManager.IsLocalHost(hostIpAddress))
        {
            // comes when core scnr connects/disconnects
            return;
        }

        Scanner scanner = new Scanner(this.hostIpAddress, e.NewEvent["SerialNumber"].ToString().Trim(), 
        e.NewEvent["PartNumber"].ToString().Trim());
        RsmCommunicationManager.Instance().Log(OPTraceLevels.Data1, string.Format("Discovery Event:\r\n{0}\r\nStatus: {1}\r\nModel: {2}\r\nSerial: {3}", 
        e.NewEvent["EventData"].ToString(), e.NewEvent["Status"].ToString(), e.NewEvent["PartNumber"].ToString(), e.NewEvent["SerialNumber"].ToString())); 

        Scanner[] scanners = new Scanner[1]; 
        scanners[0] = scanner;

        // Only the exact texts "1" and "0", after trimming, are recognized; any other status
        // builds no DiscoveryArgs and nothing is queued or removed.
        string result = e.NewEvent["Status"].ToString().Trim();
        DiscoveryArgs discoveryArgs = null;
        // result > 0 ( > 0 is device found , == 0 is not found )
        if (result == "1")
        {
            discoveryArgs = new DiscoveryArgs(DiscoveryStatusValues.DeviceFound, scanners);
        }
        else if (result == "0")
        {
            discoveryArgs = new DiscoveryArgs(DiscoveryStatusValues.DeviceLost, scanners);
            // The management object is removed on this event thread before the lost event is
            // queued.
            ScnrMgmtObjectCollection.Instance().Remove(scanner);
        }

        if (discoveryArgs != null)
        {
          lock (RsmCommunicationManager.discoveryEventQueueSync)
          {
            RsmCommunicationManager.discoveryEventQueue.Enqueue(discoveryArgs);
            RsmCommunicationManager.Instance().Log(OPTraceLevels.Data3, String.Format("Enqued DiscoveryArg for scanner model:{0}, serial:{1}",
                    discoveryArgs.Scanners[0].Model, discoveryArgs.Scanners[0].SerialNumber));
           
          }
          // Set outside the lock; Thread.Sleep(0) then gives up the rest of this time slice so a
          // ready consumer thread can run.
          RsmCommunicationManager.discoveryEventNotifier.Set();
          Thread.Sleep(0);
        }
        
       
              
    }
    public void StoppedEvent(object sender, StoppedEventArgs e)
    {
      // do nothing
    }
  }
}
