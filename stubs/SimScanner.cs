// Stand-in, not the vendor's code: a simulated scanner of the bench (see Bench.cs), with its attribute
// table and what it has received. Both stand-ins answer from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;

namespace Stubs
{
    /// <summary>
    /// One attribute of a simulated scanner: its datatype, current, stored and default value
    /// </summary>
    public class SimAttribute
    {
        public SimAttribute(string datatype, string value, bool readOnly)
        {
            Datatype = datatype;
            Value = Stored = Default = value;
            ReadOnly = readOnly;
        }

        public string Datatype { get; private set; }
        public string Value { get; internal set; }
        public string Stored { get; internal set; }
        public string Default { get; private set; }
        public bool ReadOnly { get; private set; }
    }

    /// <summary>
    /// The steps of a firmware update session, reported to the stand-in that started it
    /// </summary>
    internal enum FirmwareStep
    {
        SessionStart,
        DownloadStart,
        Progress,
        DownloadEnd,
        SessionEnd
    }

    /// <summary>
    /// Whether a firmware update could start
    /// </summary>
    internal enum FirmwareStart
    {
        Started,
        FileNotFound,
        Underway
    }

    /// <summary>
    /// A simulated scanner
    /// </summary>
    public class SimScanner
    {
        /// <summary>Bytes of a firmware file that make one block of the download</summary>
        internal const int FirmwareBlockSize = 128;
        internal const int FirmwareBlockDelay = 5;
        private const int BeeperLedAttribute = 6000;
        private const int DefaultsAttribute = 6001;

        private static int lastId;
        private volatile bool firmwareUpdating;
        private volatile bool firmwareAborted;

        /// <summary>
        /// A scanner in the host mode given (SNAPI, USBHIDKB, USBIBMHID, USBIBMTT); its device class is
        /// "corded", "cordless base" (a cradle) or "cordless scanner"
        /// </summary>
        public SimScanner(string model, string serial, string firmware, string hostMode = "SNAPI", string deviceClass = "corded")
        {
            Id = NextId();
            HostMode = hostMode;
            Attributes = new SortedDictionary<int, SimAttribute>
            {
                { 1, new SimAttribute("F", "True", false) },
                { 2, new SimAttribute("F", "True", false) },
                { 3, new SimAttribute("F", "False", false) },
                { 4, new SimAttribute("F", "False", false) },
                { 8, new SimAttribute("F", "True", false) },
                { 140, new SimAttribute("B", "0", false) },
                { 145, new SimAttribute("B", "2", false) },
                { 533, new SimAttribute("S", model, true) },
                { 534, new SimAttribute("S", serial, true) },
                { 535, new SimAttribute("S", "12MAR25", true) },
                { 614, new SimAttribute("S", "14MAR25", true) },
                { 616, new SimAttribute("S", "Default", false) },
                { 20004, new SimAttribute("S", firmware, true) },
                { 20007, new SimAttribute("S", deviceClass, true) },
                { 20011, new SimAttribute("S", "2.0", true) }
            };
        }

        /// <summary>CoreScanner's id of the scanner; a new one each time it is enumerated</summary>
        public int Id { get; internal set; }
        public string HostMode { get; internal set; }
        public SimHost Host { get; internal set; }
        /// <summary>The cradle a cordless scanner is paired with</summary>
        public SimScanner Cradle { get; internal set; }
        public SortedDictionary<int, SimAttribute> Attributes { get; private set; }

        public string Model { get { return Attributes[533].Value; } }
        public string Serial { get { return Attributes[534].Value; } }
        public string Firmware { get { return Attributes[20004].Value; } }

        /// <summary>Firmware downloaded and waiting to be started</summary>
        public string NewFirmware { get; private set; }
        public int Reboots { get; private set; }
        public List<int> BeeperLedCodes { get; } = new List<int>();
        /// <summary>Whether a firmware download is underway</summary>
        internal bool FirmwareUpdating { get { return firmwareUpdating; } }
        /// <summary>Whether a scan is captured as an image</summary>
        public bool ImageMode { get; internal set; }

        internal static int NextId()
        {
            return Interlocked.Increment(ref lastId);
        }

        /// <summary>The ids in a list such as "&lt;attrib_list&gt;533,534&lt;/attrib_list&gt;"</summary>
        internal static IEnumerable<int> ParseIdList(string attribList)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(attribList);
            return doc.DocumentElement.InnerText.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => int.Parse(id.Trim()));
        }

        /// <summary>The held attributes among the ids, as an attrib_list of id, datatype and value</summary>
        internal string GetAttributes(IEnumerable<int> ids)
        {
            StringBuilder xml = new StringBuilder("<attrib_list>");
            lock (Bench.SyncObject)
            {
                foreach (int id in ids.Where(Attributes.ContainsKey))
                {
                    SimAttribute attribute = Attributes[id];
                    xml.AppendFormat("<attribute><id>{0}</id><datatype>{1}</datatype><value>{2}</value></attribute>",
                        id, attribute.Datatype, System.Security.SecurityElement.Escape(attribute.Value));
                }
            }
            return xml.Append("</attrib_list>").ToString();
        }

        /// <summary>The ids of all attributes, as an attrib_list of attribute elements</summary>
        internal string GetAttributeIds()
        {
            lock (Bench.SyncObject)
            {
                return "<attrib_list>" + string.Concat(Attributes.Keys.Select(id => "<attribute>" + id + "</attribute>"))
                    + "</attrib_list>";
            }
        }

        /// <summary>
        /// Sets (or stores) the attributes of an attrib_list in order; 6000 sounds the beeper or lights the LED,
        /// 6001 restores the defaults. False at the first id that is unknown or read-only.
        /// </summary>
        internal bool SetAttributes(string attribList, bool store)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(attribList);
            lock (Bench.SyncObject)
            {
                foreach (XmlElement element in doc.GetElementsByTagName("attribute"))
                {
                    int id = int.Parse(element["id"].InnerText.Trim());
                    string value = element["value"].InnerText.Trim();
                    SimAttribute attribute;
                    if (id == BeeperLedAttribute)
                    {
                        BeeperLedCodes.Add(int.Parse(value));
                    }
                    else if (id == DefaultsAttribute)
                    {
                        foreach (SimAttribute writable in Attributes.Values.Where(a => !a.ReadOnly))
                        {
                            writable.Value = writable.Stored = writable.Default;
                        }
                    }
                    else if (Attributes.TryGetValue(id, out attribute) && !attribute.ReadOnly)
                    {
                        attribute.Value = value;
                        if (store)
                        {
                            attribute.Stored = value;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        internal void Reboot()
        {
            lock (Bench.SyncObject)
            {
                Reboots++;
            }
        }

        /// <summary>
        /// Starts downloading the firmware file: one block each FirmwareBlockSize bytes, each step reported
        /// with its value (the block count at session start, the blocks so far in progress) and whether the
        /// session was aborted.
        /// </summary>
        internal FirmwareStart StartFirmwareUpdate(string path, Action<FirmwareStep, int, bool> report)
        {
            if (!File.Exists(path))
            {
                return FirmwareStart.FileNotFound;
            }
            if (firmwareUpdating)
            {
                return FirmwareStart.Underway;
            }
            firmwareUpdating = true;
            firmwareAborted = false;
            int blocks = (int)((new FileInfo(path).Length + FirmwareBlockSize - 1) / FirmwareBlockSize);
            Thread download = new Thread(() =>
            {
                report(FirmwareStep.SessionStart, blocks, false);
                report(FirmwareStep.DownloadStart, 0, false);
                for (int block = 1; block <= blocks && !firmwareAborted; block++)
                {
                    Thread.Sleep(FirmwareBlockDelay);
                    report(FirmwareStep.Progress, block, false);
                }
                if (!firmwareAborted)
                {
                    report(FirmwareStep.DownloadEnd, blocks, false);
                    NewFirmware = Path.GetFileNameWithoutExtension(path);
                }
                firmwareUpdating = false;
                report(FirmwareStep.SessionEnd, 0, firmwareAborted);
            });
            download.IsBackground = true;
            download.Start();
            return FirmwareStart.Started;
        }

        /// <summary>Aborts the firmware download underway; false when there is none</summary>
        internal bool AbortFirmwareUpdate()
        {
            if (!firmwareUpdating)
            {
                return false;
            }
            firmwareAborted = true;
            return true;
        }

        /// <summary>Starts the downloaded firmware, if any</summary>
        internal void StartNewFirmware()
        {
            lock (Bench.SyncObject)
            {
                if (NewFirmware != null)
                {
                    Attributes[20004].Value = NewFirmware;
                    NewFirmware = null;
                }
            }
        }
    }
}
