// Stand-in for System.Management (WMI), not the vendor's code: the WQL that NGCommRSM writes,
// SELECT * FROM class [WHERE property = 'value'], answered from the bench's host of the scope.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Stubs;

namespace System.Management
{
    public class WqlObjectQuery
    {
        public WqlObjectQuery(string query)
        {
            QueryString = query;
        }

        internal string QueryString { get; private set; }
    }

    public class EventQuery
    {
        public EventQuery(string query)
        {
            QueryString = query;
        }

        internal string QueryString { get; private set; }

        /// <summary>The class the query selects from</summary>
        internal string ClassName()
        {
            return QueryString.Substring(QueryString.LastIndexOf(' ') + 1);
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Nothing to release: the objects stand for the bench's scanners</summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Wql = new Regex(
            @"^SELECT \* FROM (\w+)(?: WHERE (\w+) = '((?:[^'\\]|\\.)*)')?$", RegexOptions.IgnoreCase);

        private readonly ManagementScope scope;
        private readonly WqlObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, WqlObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only SELECT * FROM a class with at most one WHERE equality is understood, and only
            // two classes are known. Anything else throws COMException, whereas System.Management
            // reports an invalid query or class as a ManagementException.
            Match match = Wql.Match(query.QueryString);
            if (!match.Success)
            {
                throw new COMException("Invalid query");
            }
            SimHost host = scope.Host();
            List<ManagementObject> found;
            switch (match.Groups[1].Value)
            {
                case "Symbol_BarcodeScanner":
                    lock (Bench.SyncObject)
                    {
                        found = host.Scanners.Select(s => new ManagementObject(scope, new ManagementPath(ManagementObject.ScannerPath(s)))).ToList();
                    }
                    break;
                case "RSMDriver":
                    found = new List<ManagementObject> { new ManagementObject(scope, new ManagementPath(ManagementObject.DriverPath())) };
                    break;
                default:
                    throw new COMException("Invalid class");
            }
            if (match.Groups[2].Success)
            {
                string value = Regex.Unescape(match.Groups[3].Value);
                found = found.Where(o => Convert.ToString(o[match.Groups[2].Value]) == value).ToList();
            }
            return new ManagementObjectCollection(found);
        }

        /// <summary>Nothing to release: a query is answered from the bench</summary>
        public void Dispose()
        {
        }
    }
}
