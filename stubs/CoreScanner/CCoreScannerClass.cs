// Stand-in for the CoreScanner driver's COM interop, not the vendor's code: the members NGCommRSM calls,
// answering from the scanners that the bench (see ../Bench.cs) has attached to this machine, the loopback
// host. Its XML follows what NGCommRSM's parsers read; its status codes are those NGCommRSM translates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Stubs;

namespace CoreScanner
{
    public delegate void PNPEventHandler(short eventType, ref string pnpData);

    public delegate void BarcodeEventHandler(short eventType, ref string scanData);

    public delegate void ImageEventHandler(short eventType, int size, short imageFormat, ref object imageData, ref string scannerData);

    public delegate void ScanRMDEventHandler(short eventType, ref string rmdData);

    public delegate void ScannerNotificationEventHandler(short notificationType, ref string scannerData);

    public class CCoreScannerClass
    {
        private const int Success = 0;
        private const int ErrorInvalidArg = 107;
        private const int ErrorInvalidScannerId = 108;
        private const int ErrorInvalidOpcode = 113;
        private const int ErrorOperationFailed = 117;
        private const int ErrorAlreadyOpened = 200;
        private const int ErrorFwReadFailedDatfile = 502;
        private const int ErrorFwUpdateInProgress = 503;
        private const int ErrorFwUpdateAborted = 504;
        // event types a client registers for
        private const int BarcodeEvents = 1;
        private const int ImageEvents = 2;
        private const int RmdEvents = 8;
        private const int PnpEvents = 16;
        private const int OtherEvents = 32;
        /// <summary>Format of the images sent: a portable graymap of the barcode's bars</summary>
        private const short ImageFormatGraymap = 5;

        /// <summary>The host modes, their scanner type codes and the codes that switch a scanner into them</summary>
        private static readonly Dictionary<string, short> modeTypes = new Dictionary<string, short>
        {
            { "SNAPI", 2 }, { "USBIBMHID", 6 }, { "USBHIDKB", 8 }, { "USBIBMTT", 9 }
        };
        private static readonly Dictionary<string, string> switchCodes = new Dictionary<string, string>
        {
            { "XUA-45001-9", "SNAPI" }, { "XUA-45001-1", "USBIBMHID" }, { "XUA-45001-3", "USBHIDKB" }
        };

        private readonly HashSet<int> registeredEvents = new HashSet<int>();
        private short[] openedTypes;

        public event PNPEventHandler PNPEvent;
        public event BarcodeEventHandler BarcodeEvent;
        public event ImageEventHandler ImageEvent;
        public event ScanRMDEventHandler ScanRMDEvent;
        public event ScannerNotificationEventHandler ScannerNotificationEvent;

        /// <summary>Opens the driver for the scanner types given</summary>
        public void Open(int appHandle, short[] sfScannerTypes, short lengthOfScannerTypes, out int status)
        {
            if (openedTypes != null)
            {
                status = ErrorAlreadyOpened;
                return;
            }
            openedTypes = sfScannerTypes.Take(lengthOfScannerTypes).ToArray();
            Bench.Plugged += OnPlugged;
            Bench.Scanned += OnScanned;
            Bench.Notified += OnNotified;
            status = Success;
        }

        public void Close(int appHandle, out int status)
        {
            Bench.Plugged -= OnPlugged;
            Bench.Scanned -= OnScanned;
            Bench.Notified -= OnNotified;
            openedTypes = null;
            registeredEvents.Clear();
            status = Success;
        }

        /// <summary>The scanners served, as a list of scanner elements with their type attribute</summary>
        public void GetScanners(out short numberOfScanners, int[] sfScannerIDList, out string outXML, out int status)
        {
            SimScanner[] scanners = Served();
            numberOfScanners = (short)scanners.Length;
            for (int i = 0; i < scanners.Length && i < sfScannerIDList.Length; i++)
            {
                sfScannerIDList[i] = scanners[i].Id;
            }
            // Each scanner entry here holds only its ID, model and serial number, and a keyboard
            // or table-top host mode leaves model and serial empty. The CoreScanner driver's
            // entries also carry further fields such as GUID, VID, PID and firmware.
            outXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><scanners>"
                + string.Concat(scanners.Select(s => ScannerXml(s, string.Empty))) + "</scanners>";
            status = Success;
        }

        public void ExecCommand(int opcode, ref string inXML, out string outXML, out int status)
        {
            outXML = string.Empty;
            XmlDocument inArgs = new XmlDocument();
            inArgs.LoadXml(inXML);
            XmlNodeList args = inArgs.SelectNodes("//cmdArgs/*");
            if (opcode == 1001)
            {
                foreach (string type in args[1].InnerText.Split(','))
                {
                    registeredEvents.Add(int.Parse(type));
                }
                status = Success;
                return;
            }
            if (opcode == 5006)
            {
                outXML = "<outArgs><arg-xml><scanners>" + string.Concat(Served().Where(s => s.Cradle == null)
                    .Select(s => TopologyXml(s))) + "</scanners></arg-xml></outArgs>";
                status = Success;
                return;
            }

            XmlNode idNode = inArgs.SelectSingleNode("//scannerID");
            SimScanner scanner = Served().FirstOrDefault(s => idNode != null && s.Id.ToString() == idNode.InnerText.Trim());
            if (scanner == null)
            {
                status = ErrorInvalidScannerId;
                return;
            }
            if (opcode == 5008)
            {
                SimScanner root = scanner.Cradle ?? scanner;
                outXML = "<outArgs><scannerID>" + scanner.Id + "</scannerID><arg-xml><scanners>" + TopologyXml(root)
                    + "</scanners></arg-xml></outArgs>";
                status = Success;
                return;
            }
            if (opcode == 6200)
            {
                string mode;
                if (!switchCodes.TryGetValue(args[0].InnerText.Trim(), out mode))
                {
                    status = ErrorInvalidArg;
                    return;
                }
                if (mode != scanner.HostMode)
                {
                    // the scanner leaves and comes back in its new mode once the command is answered
                    Task.Run(() => Bench.Reenumerate(scanner, mode));
                }
                status = Success;
                return;
            }
            if (scanner.HostMode != "SNAPI" && scanner.HostMode != "USBIBMHID")
            {
                // a keyboard or table-top host mode has no remote management
                status = ErrorInvalidOpcode;
                return;
            }

            status = Success;
            string response = null;
            switch (opcode)
            {
                case 5001:
                    response = scanner.GetAttributes(SimScanner.ParseIdList(args[0].InnerXml));
                    break;
                case 5000:
                    response = scanner.GetAttributeIds();
                    break;
                case 5004:
                case 5005:
                    if (!scanner.SetAttributes(args[0].InnerXml, opcode == 5005))
                    {
                        status = ErrorInvalidArg;
                    }
                    break;
                case 2019:
                    scanner.Reboot();
                    break;
                case 5014:
                    scanner.StartNewFirmware();
                    break;
                case 2001:
                    status = scanner.AbortFirmwareUpdate() ? Success : ErrorOperationFailed;
                    break;
                case 5018:
                    FirmwareStart start = scanner.StartFirmwareUpdate(args[0].InnerText.Trim(),
                        (step, value, aborted) => OnFirmwareStep(scanner, step, value, aborted));
                    if (start != FirmwareStart.Started)
                    {
                        status = start == FirmwareStart.FileNotFound ? ErrorFwReadFailedDatfile : ErrorFwUpdateInProgress;
                    }
                    break;
                case 3000:
                case 3500:
                    scanner.ImageMode = opcode == 3000;
                    break;
                default:
                    status = ErrorInvalidOpcode;
                    break;
            }
            if (response != null)
            {
                outXML = "<outArgs><scannerID>" + scanner.Id + "</scannerID><arg-xml>" + Identity(scanner)
                    + "<response><opcode>" + opcode + "</opcode>" + response + "</response></arg-xml></outArgs>";
            }
        }

        /// <summary>The bench's scanners on this machine, of the types opened</summary>
        private SimScanner[] Served()
        {
            lock (Bench.SyncObject)
            {
                return Bench.LocalHost.Scanners.Where(s => IsServed(s, s.Host)).ToArray();
            }
        }

        private bool IsServed(SimScanner scanner, SimHost host)
        {
            short[] types = openedTypes;
            return types != null && host == Bench.LocalHost && types.Contains(modeTypes[scanner.HostMode]);
        }

        /// <summary>Model and serial number; a keyboard or table-top host mode does not report them</summary>
        private static string Identity(SimScanner scanner)
        {
            bool reported = scanner.HostMode == "SNAPI" || scanner.HostMode == "USBIBMHID";
            return "<modelnumber>" + (reported ? SecurityElement.Escape(scanner.Model) : string.Empty) + "</modelnumber>"
                + "<serialnumber>" + (reported ? SecurityElement.Escape(scanner.Serial) : string.Empty) + "</serialnumber>";
        }

        private static string ScannerXml(SimScanner scanner, string content)
        {
            return "<scanner type=\"" + scanner.HostMode + "\"><scannerID>" + scanner.Id + "</scannerID>" + Identity(scanner)
                + content + "</scanner>";
        }

        /// <summary>The scanner element with the elements of the cordless scanners paired with it nested inside</summary>
        private string TopologyXml(SimScanner scanner)
        {
            return ScannerXml(scanner, string.Concat(Bench.Children(scanner).Where(s => IsServed(s, s.Host)).Select(TopologyXml)));
        }

        private bool Registered(int eventType)
        {
            return openedTypes != null && registeredEvents.Contains(eventType);
        }

        /// <summary>
        /// Attached (type 0, status 1) or detached (type 1, status 0); a cordless scanner comes nested in its
        /// cradle, and pnp marks the scanner that came or went
        /// </summary>
        private void OnPlugged(SimScanner scanner, SimHost host, SimScanner cradle, bool attached)
        {
            if (!IsServed(scanner, host) || !Registered(PnpEvents))
            {
                return;
            }
            string element = ScannerXml(scanner, "<pnp>1</pnp>");
            if (cradle != null)
            {
                element = ScannerXml(cradle, "<pnp>0</pnp>" + element);
            }
            string pnpData = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><outArgs><arg-xml><scanners>" + element
                + "</scanners><status>" + (attached ? 1 : 0) + "</status></arg-xml></outArgs>";
            PNPEvent?.Invoke((short)(attached ? 0 : 1), ref pnpData);
        }

        /// <summary>A barcode event, or in image mode an image event with the barcode's bars</summary>
        private void OnScanned(SimScanner scanner, int barcodeType, string data)
        {
            if (!IsServed(scanner, scanner.Host))
            {
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            if (scanner.ImageMode)
            {
                if (Registered(ImageEvents))
                {
                    // This stub builds a synthetic one-row graymap from the barcode data, not a
                    // captured picture as a real scanner sends. Each data byte becomes 8 pixels,
                    // most significant bit first: a set bit gives 0 (black) and a clear bit gives
                    // 255 (white). For example, "A" (0x41) gives the header "P5 8 1 255\n"
                    // followed by pixels 255,0,255,255,255,255,255,0.
                    List<byte> image = new List<byte>(Encoding.ASCII.GetBytes("P5 " + bytes.Length * 8 + " 1 255\n"));
                    image.AddRange(bytes.SelectMany(b => Enumerable.Range(0, 8).Select(bit => (byte)(((b >> (7 - bit)) & 1) == 1 ? 0 : 255))));
                    object imageData = image.ToArray();
                    string scannerData = "<outArgs><scannerID>" + scanner.Id + "</scannerID><arg-xml>" + Identity(scanner)
                        + "</arg-xml></outArgs>";
                    ImageEvent?.Invoke(1, image.Count, ImageFormatGraymap, ref imageData, ref scannerData);
                }
                return;
            }
            if (Registered(BarcodeEvents))
            {
                string scanData = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><outArgs><scannerID>" + scanner.Id
                    + "</scannerID><arg-xml><scandata>" + Identity(scanner) + "<datatype>" + barcodeType + "</datatype><datalabel>"
                    + SecurityElement.Escape(data) + "</datalabel><rawdata>"
                    + string.Join(" ", bytes.Select(b => "0x" + b.ToString("X2"))) + "</rawdata></scandata></arg-xml></outArgs>";
                BarcodeEvent?.Invoke(1, ref scanData);
            }
        }

        private void OnNotified(SimScanner scanner, short notificationType)
        {
            if (IsServed(scanner, scanner.Host) && Registered(OtherEvents))
            {
                string scannerData = "<outArgs><scannerID>" + scanner.Id + "</scannerID><arg-xml>" + Identity(scanner)
                    + "</arg-xml></outArgs>";
                ScannerNotificationEvent?.Invoke(notificationType, ref scannerData);
            }
        }

        /// <summary>An RMD event of the firmware update session; an aborted session ends with its status</summary>
        private void OnFirmwareStep(SimScanner scanner, FirmwareStep step, int value, bool aborted)
        {
            if (!Registered(RmdEvents))
            {
                return;
            }
            string[] tags = { "sess_start", "dl_start", "dl_progress", "dl_end", "sess_end" };
            // Every download step here reports software component 0, so a session always looks
            // like a firmware file with a single component. The driver reports a separate index
            // for each component the file holds.
            string[] fields =
            {
                "<maxcount>" + value + "</maxcount>",
                "<software_component>0</software_component>",
                "<software_component>0</software_component><progress>" + value + "</progress>",
                "<software_component>0</software_component><size>" + value + "</size>",
                string.Empty
            };
            string tag = tags[(int)step];
            string rmdData = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><outArgs><scannerID>" + scanner.Id + "</scannerID><arg-xml><"
                + tag + ">" + Identity(scanner) + fields[(int)step] + "<status>" + (aborted ? ErrorFwUpdateAborted : Success)
                + "</status></" + tag + "></arg-xml></outArgs>";
            // The event type is 0 for every step in this stub, so only the element tag tells the
            // steps apart. CoreScanner gives each firmware update step its own RMD event type.
            ScanRMDEvent?.Invoke(0, ref rmdData);
        }
    }
}
