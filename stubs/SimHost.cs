// Stand-in, not the vendor's code: a simulated host of the bench (see Bench.cs).
using System.Collections.Generic;
using System.Net;

namespace Stubs
{
    /// <summary>
    /// A simulated host with the RSM driver's provider, and the scanners attached to it
    /// </summary>
    public class SimHost
    {
        internal SimHost(IPAddress address)
        {
            Address = address;
            DriverVersion = "3.0";
        }

        public IPAddress Address { get; private set; }

        /// <summary>Version of the host's RSM driver provider</summary>
        public string DriverVersion { get; set; }

        /// <summary>The RSM driver's HostAutoSwitchingEnabled setting</summary>
        public bool HostAutoSwitchingEnabled { get; internal set; }

        internal List<SimScanner> Scanners { get; } = new List<SimScanner>();
    }
}
