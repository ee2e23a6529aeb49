using System;
using System.Net;
using System.Management;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;

namespace NGCommRSM
{
    public partial class RsmCommunicationManager
    {        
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
                default:
                    return ResponseStatusValues.GenericFailure;
            }
        }

        private static string LOG_DIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\123Scan2\Logs";
        private static string DEFAULT_LOG_FILEPATH = LOG_DIR + @"\CommRSM.log";

        private static IPAddress LOCALHOST = IPAddress.Loopback;

        private static AsyncCallStateCollection callStateCollection = null;
        private static ManagedNodeCollection managedNodes = null;
        private static ScnrMgmtObjectCollection scnrMgmtObjects = null;
        private static ScannerCollection scannerCollection = null;
        private static object syncLock = new object();

        internal static Queue<DiscoveryArgs> discoveryEventQueue = new Queue<DiscoveryArgs>();
        internal static Queue<DiscoveryArgs> discoveryHIDEventQueue = new Queue<DiscoveryArgs>();
        internal static Queue<BarcodeDataArgs> barcodeDataEventQueue = new Queue<BarcodeDataArgs>();

        internal static AutoResetEvent discoveryEventNotifier = new AutoResetEvent(false);
        internal static AutoResetEvent discoveryHIDEventNotifier = new AutoResetEvent(false);
        internal static AutoResetEvent barcodeDataEventNotifier = new AutoResetEvent(false);
        internal static object discoveryEventQueueSync = new object();
        internal static object barcodeDataEventQueueSync = new object();

        internal static List<FirmwareUpdateState> fwUpdateEventQueue = new List<FirmwareUpdateState>();
        internal static AutoResetEvent fwUpdateEventNotifier = new AutoResetEvent(false);
        internal static AutoResetEvent bcDataEventNotifier = new AutoResetEvent(false);
        internal static object fwUpdateEventQueueSync = new object();

        internal static bool coreScannerAutoSwitching = false;
        private static List<int> autoSwitchExceptionScannerIDList = new List<int>();

        private static bool isCoreScnrOpen = false;
        private static int appHandle = 0;

        private static short[] scannerTypes = new short[] {
          6,
          8,
          2,
          9
        };
    }
}
