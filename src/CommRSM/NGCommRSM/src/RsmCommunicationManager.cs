/*
 * Turns CoreScanner status codes into public response codes, holds the static state shared with
 * the event handlers, writes the log, and opens and closes CoreScanner. Discovery, HID discovery,
 * barcode and firmware update events travel through static queues, each with an AutoResetEvent
 * that wakes a waiting consumer; discovery, barcode and firmware events also have a lock object
 * for their queue. Logging settings come from the registry through SetLogingParams, and Log writes
 * only while logging is on. IsCoreScannerAvailable reports true only after InitCoreScanner gets a
 * Success status from Open, and CloseCoreScanner sets it back to false.
 */
using System;
using System.IO;
using System.Net;
using System.Management;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace NGCommRSM
{
    public partial class RsmCommunicationManager
    {        
        /// <summary>
        /// Casts the raw number to CoreScannerStatus and folds it into a ResponseStatusValues, with
        /// several codes sharing one result: 107, 113, 114, 300 and 308 all give InvalidParameter
        /// (114). Firmware-related codes also write an FWUP_STATUS entry into the scanner's
        /// Properties when a scanner is given, so a caller that wants only the code can pass null.
        /// scnr is passed by ref but only read here.
        /// </summary>
        internal ResponseStatusValues TranslateCoreScannerStatus(int status, ref IScanner scnr)
        {
            switch ((CoreScannerStatus)status)
            {
                case CoreScannerStatus.Success:
                    return ResponseStatusValues.Success;
                case CoreScannerStatus.ErrorInvalidArg:
                case CoreScannerStatus.ErrorInvalidOpcode:
                case CoreScannerStatus.ErrorInvalidType:
                case CoreScannerStatus.ErrorInvalidInXml:
                case CoreScannerStatus.ErrorXmlInvalidArg:
                    return ResponseStatusValues.InvalidParameter;
                case CoreScannerStatus.ErrorInvalidScannerId:
                case CoreScannerStatus.ErrorDeviceUnavailable:
                    return ResponseStatusValues.ScannerUnreachable;
                case CoreScannerStatus.ErrorOperationFailed:
                    return ResponseStatusValues.RequestFailedInScanner;
                case CoreScannerStatus.ErrorRequestFailed:
                case CoreScannerStatus.ErrorXmlInXmlExceedLength:
                case CoreScannerStatus.ErrorXmlExceedBufferLength:
                case CoreScannerStatus.ErrorFwUpdateAlreadyAborted:
                    return ResponseStatusValues.RequestFailedInDriver;
                case CoreScannerStatus.StatusFwSwcompResident:
                    // The Properties indexer overwrites any earlier FWUP_STATUS, so the last
                    // translated firmware error is the one left on the scanner.
                    if (scnr != null)
                      scnr.Properties[FWUP_STATUS] = FU_STATUS_ER_FW_RESIDENT;
                    return ResponseStatusValues.FirmwareAlreadyResident;
                case CoreScannerStatus.ErrorFwUpdateInProgress:
                    if (scnr != null)
                      scnr.Properties[FWUP_STATUS] = FU_STATUS_ER_DL_UNDERWAY;
                    return ResponseStatusValues.FirmwareDownloadAlreadyUnderway;                
                case CoreScannerStatus.ErrorFwInvalidDatfile:
                    if (scnr != null)
                      scnr.Properties[FWUP_STATUS] = FU_STATUS_ER_FW_UNKNOWN;
                    return ResponseStatusValues.FirmwareUnknown;
                case CoreScannerStatus.ErrorFwReadFailedDatfile:
                    if (scnr != null)
                      scnr.Properties[FWUP_STATUS] = FU_STATUS_ER_FILENOTFOUND;
                    return ResponseStatusValues.FileNotFound;
                case CoreScannerStatus.ErrorFwUpdateFailedInScnr:
                    if (scnr != null)
                      scnr.Properties[FWUP_STATUS] = FU_STATUS_ER_FAILED;
                    return ResponseStatusValues.FirmwareUpdateError;
                case CoreScannerStatus.ErrorScnrDisconnectedDuringFWUpdate:
                    if (scnr != null)
                      scnr.Properties[FWUP_STATUS] = FU_STATUS_ER_SCNR_DISCONN;
                    return ResponseStatusValues.ScnrDisconnectedDuringFWUpdate;
                // Any code without a case becomes GenericFailure (1), including ErrorAlreadyOpened
                // (200) and any integer with no enum member.
                default:
                    return ResponseStatusValues.GenericFailure;
            }
        }

        /// <summary>
        /// Default log folder under the machine-wide common application data folder; it is used
        /// only when the registry gives no log file path.
        /// </summary>
        private static string LOG_DIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\123Scan2\Logs";
        private static string DEFAULT_LOG_FILEPATH = LOG_DIR + @"\CommRSM.log";

        private static IPAddress LOCALHOST = IPAddress.Loopback;

        private static AsyncCallStateCollection callStateCollection = null;
        private static ManagedNodeCollection managedNodes = null;
        private static ScnrMgmtObjectCollection scnrMgmtObjects = null;
        private static ScannerCollection scannerCollection = null;
        private static object syncLock = new object();

        /// <summary>
        /// The WMI discovery handler enqueues here while holding discoveryEventQueueSync, then sets
        /// discoveryEventNotifier outside the lock.
        /// </summary>
        internal static Queue<DiscoveryArgs> discoveryEventQueue = new Queue<DiscoveryArgs>();
        internal static Queue<DiscoveryArgs> discoveryHIDEventQueue = new Queue<DiscoveryArgs>();
        internal static Queue<BarcodeDataArgs> barcodeDataEventQueue = new Queue<BarcodeDataArgs>();

        /// <summary>
        /// AutoResetEvents start unsignaled and reset after releasing one waiting thread, so
        /// several Set calls before a wait collapse into one wake-up; a consumer has to drain its
        /// whole queue on each wake-up or items wait for the next signal.
        /// </summary>
        internal static AutoResetEvent discoveryEventNotifier = new AutoResetEvent(false);
        internal static AutoResetEvent discoveryHIDEventNotifier = new AutoResetEvent(false);
        internal static AutoResetEvent barcodeDataEventNotifier = new AutoResetEvent(false);
        internal static object discoveryEventQueueSync = new object();
        internal static object barcodeDataEventQueueSync = new object();

        /// <summary>
        /// Firmware states are kept in a List rather than a Queue; the WMI firmware handler adds to
        /// it and sets fwUpdateEventNotifier, both inside fwUpdateEventQueueSync.
        /// </summary>
        internal static List<FirmwareUpdateState> fwUpdateEventQueue = new List<FirmwareUpdateState>();
        internal static AutoResetEvent fwUpdateEventNotifier = new AutoResetEvent(false);
        internal static AutoResetEvent bcDataEventNotifier = new AutoResetEvent(false);
        internal static object fwUpdateEventQueueSync = new object();

        internal bool coreScannerAutoSwitching = false;
        private static List<int> autoSwitchExceptionScannerIDList = new List<int>();

        /// <summary>
        /// Set only by InitCoreScanner from the Open status, cleared on an exception or by
        /// CloseCoreScanner; IsCoreScannerAvailable returns it and the WMI discovery handler reads
        /// it through that method.
        /// </summary>
        private static bool isCoreScnrOpen = false;
        private static int appHandle = 0;

        /// <summary>
        /// Scanner type filter handed to CoreScanner Open, with its length as the count argument.
        /// </summary>
        private static short[] scannerTypes = new short[] {
          SCANNER_TYPE_IBMHID,
          SCANNER_TYPE_HID,
          SCANNER_TYPE_SNAPI,
          SCANNER_TYPE_IBMTT
        };

        #region Logging

        /// <summary>
        /// Reads the logging level and log file path from the registry; no key, or no registry, leaves logging off
        /// </summary>
        private static void SetLogingParams(out int level, out StreamWriter writer, out bool enabled)
        {
            // These defaults mean logging off, and every early return and any exception below
            // leaves them that way.
            level = 0;
            writer = null;
            enabled = false;
            try
            {
                // The registry exists only on Windows, so other platforms keep logging off.
                if (!OperatingSystem.IsWindows())
                {
                    return;
                }
                object levelValue = Registry.GetValue(LOGING_REGISTRY_KEY, LOGING_REGISTRY_VALUE, null);
                // The level value acts as the switch: without it no file is opened, even when a
                // path is configured.
                if (levelValue == null)
                {
                    return;
                }
                string filePath = Registry.GetValue(LOGING_REGISTRY_KEY, LOGING_REGISTRY_FILEPATH, null) as string;
                // With no configured path the default folder is created first, because
                // StreamWriter does not create missing directories.
                if (string.IsNullOrEmpty(filePath))
                {
                    Directory.CreateDirectory(LOG_DIR);
                    filePath = DEFAULT_LOG_FILEPATH;
                }
                // Opened in append mode, so earlier log lines are kept across runs.
                writer = new StreamWriter(filePath, true);
                // A level value that Convert.ToInt32 cannot convert throws into the catch, so
                // enabled stays false.
                level = Convert.ToInt32(levelValue);
                enabled = true;
            }
            catch (Exception)
            {
                // logging stays off
            }
        }

        /// <summary>
        /// One-argument overloads log at MESSAGE_TYPE_ERROR, and every overload ends in Log(int,
        /// string).
        /// </summary>
        internal void Log(string message)
        {
            Log(StringResource.MESSAGE_TYPE_ERROR, message);
        }

        internal void Log(Exception ex)
        {
            Log(StringResource.MESSAGE_TYPE_ERROR, ex.ToString());
        }

        internal void Log(int level, Exception ex)
        {
            Log(level, ex.ToString());
        }

        internal void Log(int level, FirmwareUpdateState fwupState)
        {
            Log(level, fwupState.ToString());
        }

        internal void Log(OPTraceLevels level, string message)
        {
            Log((int)level, message);
        }

        /// <summary>
        /// Writes a line to the log file when logging is on and the level is within the logging level
        /// </summary>
        internal void Log(int level, string message)
        {
            // Lower numbers are more important: a message is written only if its level is at or
            // below loglevel, so with loglevel 2, levels 1 and 2 are written and level 3 is
            // dropped.
            if (logging && level <= loglevel)
            {
                // Locking the writer keeps lines from concurrent threads from interleaving, and
                // Flush after each line pushes it to the file at once.
                lock (logfileWriter)
                {
                    // Each line is local time to the millisecond, then the level in brackets, then
                    // the message.
                    logfileWriter.WriteLine("{0} [{1}] {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), level, message);
                    logfileWriter.Flush();
                }
            }
        }
        #endregion

        #region CoreScanner

        /// <summary>
        /// Opens CoreScanner for the scanner types, hands its events to their handlers and registers for them
        /// </summary>
        private void InitCoreScanner()
        {
            try
            {
                int status;
                // Only a Success status from Open marks CoreScanner as open; on any other status
                // no handlers are attached and no event registration is sent.
                coreScanner = new CoreScanner.CCoreScannerClass();
                coreScanner.Open(appHandle, scannerTypes, (short)scannerTypes.Length, out status);
                isCoreScnrOpen = (status == (int)CoreScannerStatus.Success);
                if (!isCoreScnrOpen)
                {
                    Log(1, string.Format("CoreScanner Open failed, status: {0}", status));
                    return;
                }

                // Handlers are attached before the register-for-events command is sent, so they
                // are in place when events start to arrive.
                coreScanner.PNPEvent += CoreScannerPnPEventOccurred;
                coreScanner.BarcodeEvent += CoreScannerBarcodeEventOccurred;
                coreScanner.ImageEvent += CoreScannerImageEventOccured;
                coreScanner.ScanRMDEvent += CoreScannerScanRmdEventOccurred;
                // Notifications are raised synchronously on the thread CoreScanner calls back on,
                // and only when the arguments were created, are non-null, and someone subscribes.
                coreScanner.ScannerNotificationEvent += delegate(short notificationType, ref string scannerData)
                {
                    ScannerNotificationEventArgs notificationArgs;
                    if (CreateScannerNotificationArgs(scannerData, notificationType, out notificationArgs)
                        && notificationArgs != null && ScannerNotificationEventOccured != null)
                    {
                        ScannerNotificationEventOccured(this, notificationArgs);
                    }
                };

                string inXml = EVENT_REGISTRATION_INARGS;
                string outXml;
                // isCoreScnrOpen depends only on Open; the status of this registration lands in
                // status but does not change it.
                InvokeCoreScannerExecCommand(OP_REGISTER_FOR_EVENTS, ref inXml, out outXml, out status, false);
            }
            catch (Exception ex)
            {
                // Any exception, including one from creating the CoreScanner object, leaves
                // CoreScanner marked unavailable.
                isCoreScnrOpen = false;
                Log(1, ex);
            }
        }

        private void CloseCoreScanner()
        {
            // Close is sent only when Open succeeded, so a second call, or a call after a failed
            // Open, does nothing.
            if (isCoreScnrOpen)
            {
                int status;
                coreScanner.Close(appHandle, out status);
                isCoreScnrOpen = false;
            }
        }

        internal static bool IsCoreScannerAvailable()
        {
            return isCoreScnrOpen;
        }

        /// <summary>
        /// True for the loopback address and the addresses of this host
        /// </summary>
        internal static bool IsLocalHost(IPAddress ipAddress)
        {
            // True for any loopback address or any entry in hostAddresses; Array.IndexOf compares
            // addresses with IPAddress.Equals, so they match by value.
            return IPAddress.IsLoopback(ipAddress) || Array.IndexOf(hostAddresses, ipAddress) >= 0;
        }

        internal static bool IsLocalScanner(IScanner scanner)
        {
            return IsLocalHost(scanner.HostIpAddress);
        }
        #endregion
    }
}
