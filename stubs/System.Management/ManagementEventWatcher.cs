// Stand-in for System.Management (WMI), not the vendor's code: event subscriptions on a host of the bench
// (see ../Bench.cs). A started watcher receives the SymbScnrDiscoveryEvent of each scanner attached to its
// host or detached from it, and the SymbScnrFirmwareUpdateEvents of its host's firmware updates.
using System.Collections.Generic;
using System.Linq;
using Stubs;

namespace System.Management
{
    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public class StoppedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public delegate void StoppedEventHandler(object sender, StoppedEventArgs e);

    public class ManagementEventWatcher
    {
        private const string DiscoveryEventClass = "SymbScnrDiscoveryEvent";
        private static readonly List<ManagementEventWatcher> started = new List<ManagementEventWatcher>();

        private readonly ManagementScope scope;
        private readonly EventQuery query;
        private SimHost host;

        static ManagementEventWatcher()
        {
            Bench.Plugged += (scanner, host, cradle, attached) =>
            {
                ManagementBaseObject discoveryEvent = new ManagementBaseObject();
                discoveryEvent["SerialNumber"] = scanner.Serial;
                discoveryEvent["PartNumber"] = scanner.Model;
                discoveryEvent["Status"] = attached ? 1 : 0;
                discoveryEvent["EventData"] = (attached ? "Attached " : "Detached ") + scanner.Model + " " + scanner.Serial;
                Deliver(host, DiscoveryEventClass, discoveryEvent);
            };
        }

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public event StoppedEventHandler Stopped;

        public void Start()
        {
            host = scope.Host();
            lock (started)
            {
                started.Add(this);
            }
        }

        public void Stop()
        {
            lock (started)
            {
                started.Remove(this);
            }
            Stopped?.Invoke(this, new StoppedEventArgs());
        }

        /// <summary>Hands the event to each started watcher of its class on the host</summary>
        internal static void Deliver(SimHost host, string className, ManagementBaseObject newEvent)
        {
            ManagementEventWatcher[] watchers;
            lock (started)
            {
                watchers = started.Where(w => w.host == host && w.query.ClassName() == className).ToArray();
            }
            foreach (ManagementEventWatcher watcher in watchers)
            {
                // Handlers run synchronously, one after another, on the thread that delivers the
                // event, whereas System.Management raises EventArrived on a thread of its own.
                watcher.EventArrived?.Invoke(watcher, new EventArrivedEventArgs(newEvent));
            }
        }
    }
}
