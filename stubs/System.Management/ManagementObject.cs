// Stand-in for System.Management (WMI), not the vendor's code: the WMI objects of the RSM driver's provider
// over the bench (see ../Bench.cs). Symbol_BarcodeScanner is one scanner of the scope's host, found by its
// path each time it is read; RSMDriver is the host's driver. Methods answer ReturnValue as NGCommRSM reads it.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Stubs;

namespace System.Management
{
    public class ManagementObject : ManagementBaseObject
    {
        private const string ScannerClass = "Symbol_BarcodeScanner";
        private const string DriverClass = "RSMDriver";
        private const string FirmwareEventClass = "SymbScnrFirmwareUpdateEvent";
        // ReturnValue codes: success, failure, file not found, invalid parameter, download underway, aborted
        private const int Success = 0;
        private const int GenericFailure = 1;
        private const int FileNotFound = 106;
        private const int InvalidParameter = 114;
        private const int DownloadUnderway = 118;
        private const int UpdateAborted = 125;

        private readonly Dictionary<string, object> changes = new Dictionary<string, object>();

        public ManagementObject()
        {
        }

        internal ManagementObject(ManagementScope scope, ManagementPath path)
        {
            Scope = scope;
            Path = path;
        }

        public ManagementScope Scope { get; set; }
        public ManagementPath Path { get; set; }
        /// <summary>
        /// Options is kept but never read in this stub, unlike the public class, which applies it
        /// when the object is fetched.
        /// </summary>
        public ObjectGetOptions Options { get; set; }

        internal static string ScannerPath(SimScanner scanner)
        {
            return ScannerClass + ".PartNumber='" + scanner.Model + "',SerialNumber='" + scanner.Serial + "'";
        }

        internal static string DriverPath()
        {
            return DriverClass + "=@";
        }

        /// <summary>
        /// A property name that is not defined gives null in this stub, unlike System.Management,
        /// which throws a ManagementException.
        /// </summary>
        public override object this[string propertyName]
        {
            get
            {
                PropertyData property = Properties.FirstOrDefault(p => p.Name == propertyName);
                return property == null ? null : property.Value;
            }
        }

        /// <summary>
        /// Rebuilt from the bench's host on every read, so values follow live state, whereas the
        /// public class keeps a copy taken when the object is fetched and refreshed only by Get.
        /// </summary>
        public PropertyDataCollection Properties
        {
            get
            {
                List<PropertyData> properties = new List<PropertyData>();
                SimHost host = Scope.Host();
                if (IsDriver())
                {
                    properties.Add(new PropertyData("Version", host.DriverVersion));
                    properties.Add(new PropertyData("HostAutoSwitchingEnabled", host.HostAutoSwitchingEnabled));
                    return new PropertyDataCollection(properties);
                }
                SimScanner scanner = Scanner(host);
                lock (Bench.SyncObject)
                {
                    properties.Add(new PropertyData("SerialNumber", scanner.Serial));
                    properties.Add(new PropertyData("PartNumber", scanner.Model));
                    properties.Add(new PropertyData("FirmwareVersion", scanner.Firmware));
                    properties.Add(new PropertyData("DateOfManufacture", scanner.Attributes[535].Value));
                    properties.Add(new PropertyData("DateOfFirstProgramming", scanner.Attributes[614].Value));
                    properties.Add(new PropertyData("ConfigurationFilename", scanner.Attributes[616].Value));
                    properties.Add(new PropertyData("RSMVersion", scanner.Attributes[20011].Value));
                    properties.Add(new PropertyData("MiddlewareDriverVersion", host.DriverVersion));
                    properties.Add(new PropertyData("FirmwareUpdateStatus", scanner.FirmwareUpdating ? "Download in Progress" : string.Empty));
                }
                return new PropertyDataCollection(properties);
            }
        }

        /// <summary>
        /// The value is set aside and never shown by the indexer or Properties, unlike the public
        /// class, where the object's own copy takes the new value at once.
        /// </summary>
        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            changes[propertyName] = propertyValue;
        }

        /// <summary>Writes the changed properties: the driver's HostAutoSwitchingEnabled</summary>
        public void Put()
        {
            object enabled;
            // Every other change is dropped and nothing is returned, whereas the public Put writes
            // all changed properties and returns the object's path.
            if (IsDriver() && changes.TryGetValue("HostAutoSwitchingEnabled", out enabled))
            {
                Scope.Host().HostAutoSwitchingEnabled = (bool)enabled;
            }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // An empty object whatever the method, unlike the public class, which returns one
            // holding the method's defined in-parameters.
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParams, InvokeMethodOptions options)
        {
            SimHost host = Scope.Host();
            ManagementBaseObject outParams = new ManagementBaseObject();
            int result = Success;
            if (IsDriver())
            {
                if (methodName != "RebootScanner")
                {
                    throw new COMException("Method not found: " + methodName);
                }
                if (!((string)inParams["ScannerIdentity"]).Contains("<group>*</group>"))
                {
                    result = InvalidParameter;
                }
                else
                {
                    lock (Bench.SyncObject)
                    {
                        host.Scanners.ForEach(s => s.Reboot());
                    }
                }
                outParams["ReturnValue"] = result;
                return outParams;
            }

            SimScanner scanner = Scanner(host);
            switch (methodName)
            {
                case "GetAttributes":
                    outParams["attValueList"] = scanner.GetAttributes(SimScanner.ParseIdList((string)inParams["attNumberList"]));
                    break;
                case "GetAllAttributes":
                    outParams["Attributes"] = scanner.GetAttributeIds();
                    break;
                case "SetAttributes":
                case "StoreAttributes":
                    if (!scanner.SetAttributes((string)inParams["attributeSettings"], methodName == "StoreAttributes"))
                    {
                        result = InvalidParameter;
                    }
                    break;
                case "UpdateFirmware":
                    FirmwareStart start = scanner.StartFirmwareUpdate((string)inParams["filePath"],
                        (step, value, aborted) => ManagementEventWatcher.Deliver(host, FirmwareEventClass,
                            FirmwareEvent(scanner, step, value, aborted)));
                    if (start != FirmwareStart.Started)
                    {
                        result = start == FirmwareStart.FileNotFound ? FileNotFound : DownloadUnderway;
                    }
                    break;
                case "StartNewFirmware":
                    scanner.StartNewFirmware();
                    break;
                case "AbortFirmwareUpdate":
                    result = scanner.AbortFirmwareUpdate() ? Success : GenericFailure;
                    break;
                case "RebootDevice":
                    scanner.Reboot();
                    break;
                case "ControlBeeperLED":
                    lock (Bench.SyncObject)
                    {
                        scanner.BeeperLedCodes.Add(Convert.ToInt32(inParams["beeperLEDCode"]));
                    }
                    break;
                default:
                    throw new COMException("Method not found: " + methodName);
            }
            outParams["ReturnValue"] = result;
            return outParams;
        }

        private bool IsDriver()
        {
            return Path.Path.StartsWith(DriverClass);
        }

        /// <summary>The host's scanner at this object's path; fails as WMI does where there is none</summary>
        private SimScanner Scanner(SimHost host)
        {
            lock (Bench.SyncObject)
            {
                SimScanner scanner = host.Scanners.FirstOrDefault(s => ScannerPath(s) == Path.Path);
                if (scanner == null)
                {
                    throw new COMException("Not found");
                }
                return scanner;
            }
        }

        /// <summary>A SymbScnrFirmwareUpdateEvent: Type is the session state, Status the ReturnValue code</summary>
        private static ManagementBaseObject FirmwareEvent(SimScanner scanner, FirmwareStep step, int value, bool aborted)
        {
            int[] types = { 1, 2, 3, 12, 11 };
            ManagementBaseObject firmwareEvent = new ManagementBaseObject();
            firmwareEvent["SerialNumber"] = scanner.Serial;
            firmwareEvent["PartNumber"] = scanner.Model;
            firmwareEvent["Type"] = types[(int)step];
            firmwareEvent["Status"] = aborted ? UpdateAborted : Success;
            firmwareEvent["SoftwareComponent"] = 0;
            firmwareEvent["Size"] = value;
            firmwareEvent["Progress"] = value;
            firmwareEvent["EventData"] = string.Format("{0} {1} of {2} {3}", step, value, scanner.Model, scanner.Serial);
            return firmwareEvent;
        }
    }
}
