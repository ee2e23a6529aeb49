// Stand-in, not the vendor's code: the simulated bench behind the CoreScanner and System.Management
// stand-ins. It holds hosts by IP address (the loopback host is this machine, the one CoreScanner serves)
// and the scanners attached to them. Tests and the example play the hosts' part through its control calls:
// add a host, attach or detach a scanner, scan a barcode, send a scanner notification.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Stubs
{
    /// <summary>
    /// The simulated hosts and scanners, and the control calls that play the hosts' part
    /// </summary>
    public static class Bench
    {
        internal static readonly object SyncObject = new object();
        private static readonly Dictionary<IPAddress, SimHost> hosts = new Dictionary<IPAddress, SimHost>();

        /// <summary>
        /// Raised once a scanner is attached to (true) or detached from (false) a host, with the cradle it is
        /// or was paired with
        /// </summary>
        internal static event Action<SimScanner, SimHost, SimScanner, bool> Plugged;
        /// <summary>Raised when a scanner reads a barcode</summary>
        internal static event Action<SimScanner, int, string> Scanned;
        /// <summary>Raised when a scanner sends a notification</summary>
        internal static event Action<SimScanner, short> Notified;

        static Bench()
        {
            LocalHost = AddHost(IPAddress.Loopback);
        }

        /// <summary>This machine: the host whose scanners CoreScanner serves</summary>
        public static SimHost LocalHost { get; private set; }

        /// <summary>Adds a host with the RSM driver's provider at the address</summary>
        public static SimHost AddHost(IPAddress address)
        {
            lock (SyncObject)
            {
                SimHost host;
                if (!hosts.TryGetValue(address, out host))
                {
                    host = new SimHost(address);
                    hosts.Add(address, host);
                }
                return host;
            }
        }

        internal static SimHost FindHost(string address)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip))
            {
                return null;
            }
            lock (SyncObject)
            {
                SimHost host;
                hosts.TryGetValue(ip, out host);
                return host;
            }
        }

        /// <summary>Attaches the scanner to the host, or pairs it with a cradle already attached there</summary>
        public static void Attach(SimHost host, SimScanner scanner, SimScanner cradle = null)
        {
            lock (SyncObject)
            {
                scanner.Host = host;
                scanner.Cradle = cradle;
                host.Scanners.Add(scanner);
            }
            Plugged?.Invoke(scanner, host, cradle, true);
        }

        /// <summary>Detaches the scanner, and the cordless scanners paired with it, from its host</summary>
        public static void Detach(SimScanner scanner)
        {
            foreach (SimScanner child in Children(scanner))
            {
                Detach(child);
            }
            SimHost host = scanner.Host;
            SimScanner cradle = scanner.Cradle;
            lock (SyncObject)
            {
                host.Scanners.Remove(scanner);
                scanner.Host = null;
                scanner.Cradle = null;
            }
            Plugged?.Invoke(scanner, host, cradle, false);
        }

        /// <summary>The scanner reads a barcode: a barcode event, or an image of it in image mode</summary>
        public static void Scan(SimScanner scanner, int barcodeType, string data)
        {
            Scanned?.Invoke(scanner, barcodeType, data);
        }

        /// <summary>The scanner sends a notification of the given type</summary>
        public static void Notify(SimScanner scanner, short notificationType)
        {
            Notified?.Invoke(scanner, notificationType);
        }

        internal static SimScanner[] Children(SimScanner scanner)
        {
            lock (SyncObject)
            {
                return scanner.Host == null ? new SimScanner[0]
                    : scanner.Host.Scanners.Where(s => s.Cradle == scanner).ToArray();
            }
        }

        /// <summary>Takes the scanner off its host and puts it back in another host mode, under a new id</summary>
        internal static void Reenumerate(SimScanner scanner, string hostMode)
        {
            SimHost host = scanner.Host;
            SimScanner cradle = scanner.Cradle;
            Detach(scanner);
            lock (SyncObject)
            {
                scanner.HostMode = hostMode;
                scanner.Id = SimScanner.NextId();
            }
            Attach(host, scanner, cradle);
        }
    }
}
