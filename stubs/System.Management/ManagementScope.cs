// Stand-in for System.Management (WMI), not the vendor's code: the members NGCommRSM calls, over the
// simulated hosts of the bench (see ../Bench.cs). A scope connects where the bench has a host at its address.
using System.Runtime.InteropServices;
using Stubs;

namespace System.Management
{
    public enum AuthenticationLevel
    {
        Packet
    }

    public enum ImpersonationLevel
    {
        Impersonate
    }

    /// <summary>
    /// Credentials and security of a connection; the stand-in keeps them as given
    /// </summary>
    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    /// <summary>
    /// A WMI namespace on a host, given as \\host\namespace
    /// </summary>
    public class ManagementScope
    {
        private readonly string path;

        public ManagementScope(string path, ConnectionOptions options)
        {
            this.path = path;
        }

        public void Connect()
        {
            Host();
        }

        /// <summary>The bench's host at the scope's address; fails as an unreachable host does where none is</summary>
        internal SimHost Host()
        {
            string address = path.TrimStart('\\');
            int end = address.IndexOf('\\');
            SimHost host = Bench.FindHost(end < 0 ? address : address.Substring(0, end));
            if (host == null)
            {
                throw new COMException("The RPC server is unavailable.");
            }
            return host;
        }
    }

    /// <summary>
    /// The path of a WMI object, such as Symbol_BarcodeScanner.PartNumber='..',SerialNumber='..'
    /// </summary>
    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        internal string Path { get; private set; }
    }
}
