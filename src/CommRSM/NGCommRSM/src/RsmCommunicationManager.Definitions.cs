/*
 * Holds the shared fields, constant strings, numeric codes and public events of the
 * RsmCommunicationManager partial class, plus the entry points that start and cancel background
 * host registration. The constant XML fragments are templates whose {0}, {1} and {2} slots take a
 * scanner ID and command values, and the attribute-ID constants are joined into their
 * comma-separated attrib_list at compile time. RegisterHostsAsync stores an AsyncCallState in
 * callStateCollection under the caller's userState before starting a background thread on
 * RegisterHosts, and CancelAsync later finds that same record by the same key. Cancelling a
 * firmware update also pushes a FirmwareUpdateState onto fwUpdateEventQueue under
 * fwUpdateEventQueueSync and signals fwUpdateEventNotifier, so the queue, its lock and the
 * notifier are shared by every caller and by whatever drains the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading;
using System.Xml.Serialization;
using System.Net;
using Microsoft.Win32;

using System.ComponentModel;

namespace NGCommRSM
{
	public partial class RsmCommunicationManager
	{
		/// <summary>
		/// Static, so one reference is shared by every instance and every thread in the process.
		/// </summary>
		static RsmCommunicationManager instance;
        /// <summary>
        /// Readonly fields can only be set by an initializer or a constructor, so logging stays off
        /// at level 0 unless a constructor assigns them, and neither can change once the object
        /// exists.
        /// </summary>
        internal readonly bool logging = false;
        internal readonly int loglevel = 0;
        //logfile path from Windows Registry [HKEY_LOCAL_MACHINE\SOFTWARE\Debug\NGCommRSM.dll] key value [filepath]
        internal readonly StreamWriter logfileWriter = null;
        /// <summary>
        /// Backing field for DirectCoreScannerAccess; it starts false, and nothing guards changes
        /// to it.
        /// </summary>
        bool directCoreScannerAccess = false;
		/// <summary>
		/// Reference to the CoreScanner COM class; like any reference field it is null until
		/// assigned, so calls through it need it to have been created first.
		/// </summary>
		CoreScanner.CCoreScannerClass  coreScanner;
		/// <summary>
		/// Static like instance, so the array is shared by all managers, and replacing or filling
		/// it affects every reader.
		/// </summary>
		static IPAddress[] hostAddresses;

		const int STRING_BUILDER_DEFAULT_CAPACITY = 512;
		const int CORDLESS_SCANNER_CONNECT_DELAY = 0;
		const int GET_ATTRIBUTE_IDENTITIES_RETRY_COUNT = 3;
		const int STORE_ATTRIBUTES_BATCH_SIZE = 1;

		// Driver versions
		const string DRIVER_VER_1_5 = "1.5";
		/// <summary>
		/// Versions are held as text, so an equality test treats "2.0" and "2.00" as different.
		/// </summary>
		const string DRIVER_VER_2_0 = "2.0";

		// Wmi namespace
		const string WMI_NAMESPACE = "\\root\\CIMV2";

		#region WmiQuery

		// Wmi queries
		const string WMI_BARCODE_SCANNER_QUERY = "SELECT * FROM Symbol_BarcodeScanner";
		/// <summary>
		/// SELECT * returns every property of each matching instance or event, so readers pick out
		/// fields by the property-name constants below.
		/// </summary>
		const string WMI_DISCOVERY_EVENT_QUERY = "SELECT * FROM SymbScnrDiscoveryEvent";
		const string WMI_FIRMWAREUPDATE_EVENT_QUERY = "SELECT * FROM SymbScnrFirmwareUpdateEvent";
		const string WMI_RSM_DRIVER_QUERY = "SELECT * FROM RSMDriver";
		#endregion

		#region ScannerMethods
		// Scanner method names
		const string GET_ATTRIBUTES = "GetAttributes";
		/// <summary>
		/// Method names are plain strings, so a misspelling is only caught when the call is made at
		/// run time, not by the compiler.
		/// </summary>
		const string GET_ALL_ATTRIBUTES = "GetAllAttributes";
		const string SET_ATTRIBUTES = "SetAttributes";
		const string STORE_ATTRIBUTES = "StoreAttributes";
		const string UPDATE_FIRMWARE = "UpdateFirmware";
		const string START_NEW_FIRMWARE = "StartNewFirmware";
		const string ABORT_FIRMWARE_UPDATE = "AbortFirmwareUpdate";
		const string REBOOT_DEVICE = "RebootDevice";
		const string CONTROL_BEEPER_LED = "ControlBeeperLED";

		// Return object properties of scanner methods
		const string ATTRIBUTE_NUMBER_LIST = "attNumberList";
		/// <summary>
		/// Names of output properties read back from method results; they must match the result
		/// object's property names exactly.
		/// </summary>
		const string ATTRIBUTE_VALUE_LIST = "attValueList";
		const string ATTRIBUTE_SETTINGS = "attributeSettings";
		const string BEEPER_LED_CODE = "beeperLEDCode";
		const string RETURN_VALUE = "ReturnValue";
		const string ATTRIBUTES = "Attributes";
		/// <summary>
		/// The same success code as text and as a number, so a result can be tested whether it was
		/// read as a string or converted to an int.
		/// </summary>
		const string STATUS_SUCCESS = "0";
		const int STATUS_SUCCESS_INT = 0;
		#endregion

		#region ScannerProperties

		// Scanner properties
		const string SERIAL_NUM = "SerialNumber";
		const string SCALE_MODEL_NUMBER = "ScaleModelNumber";
		const string SCALE_SERIAL_NUMBER = "ScaleSerialNumber";
		const string SCALE_FIRMWARE = "ScaleFirmware";
		const string SCALE_DATE_OF_MANUFACTURER = "ScaleDateOfManufacture";
		const string MODEL_NUM = "PartNumber";
		const string FIRMWARE_VER = "FirmwareVersion";
		const string DATE_OF_MANUFACTURE = "DateOfManufacture";
		const string CONFIG_NAME = "ConfigurationFilename";
		const string DATE_OF_PROGRAMMING = "DateOfFirstProgramming";
		const string DRIVER_VERSION = "MiddlewareDriverVersion";

		const string FWUP_TOTAL_BLOCKS = "FirmwareUpdateTotalBlocks";
		const string FWUP_BLOCK_COUNT = "FirmwareUpdateBlockCount";
		const string FWUP_STATUS = "FirmwareUpdateStatus";
		const string FWUP_STATUS_CODE = "FirmwareUpdateStatusCode";
		const string FWUP_STATUS_CODE_EX = "FirmwareUpdateStatusCodeEx";
		const string RSM_VERSION = "RSMVersion";
		const string DEVICE_CLASS = "DeviceClass";
		const string COMBINED_FIRMWARE_VERSION = "CombinedFirmwareVersion";
		
		/// <summary>
		/// Names of configurable scanner settings; these are property names, not the numeric
		/// attribute IDs further down.
		/// </summary>
		const string BEEPER_FREQ = "BeeperFreq";
		const string BEEPER_VOL = "BeeperVolume";
		const string CODE11 = "Code11";
		const string CODE11_LEN1 = "Code11Length1";
		const string CODE11_LEN2 = "Code11Length2";
		const string CODE128 = "Code128";
		const string CODE39 = "Code39";
		const string CODE39_LEN1 = "Code39Length1";
		const string CODE39_LEN2 = "Code39Length2";
		const string CODE93 = "Code93";
		const string CODE93_LEN1 = "Code93Length1";
		const string CODE93_LEN2 = "Code93Length2";
		const string CONVERT_UPCE1_TO_A = "ConvertUPCE1toA";
		const string CONVERT_UPCE_TO_A = "ConvertUPCEtoA";
		const string DATE_OF_SERVICE = "DateOfService";
		const string EAN13 = "EAN13";
		const string EAN8 = "EAN8";
		const string HARDWARE_VER = "HardwareVersion";
		const string IN_CRADLE = "InCradle";
		const string LASER_ON_TIME = "LaserOnTime";
		const string LOW_POWER_MODE = "LowPowerMode";
		const string OPERATION_MODE = "OperationMode";
		const string RASTER_MODE = "RasterMode";
		const string REDUNDANCY_LEVEL = "RedundancyLevel";
		const string SECURITY_LEVEL = "SecurityLevel";
		const string TRIOPTIC_CODE39 = "TriopticCode39";
		const string COUPON_EXTENDED_CODE = "UCCCouponExtendedCode";
		const string UCC_EAN128 = "UCCEAN128";
		const string UPCA = "UPCA";
		const string UPCE = "UPCE";
		const string UPCE1 = "UPCE1";
		const string HOST_AUTO_SWITCHING_ENABLED = "HostAutoSwitchingEnabled";
		#endregion

		#region RsmProperties

		// RSM driver properties
		const string RSM_DRIVER_PROVIDER_VERSION = "Version";
		#endregion

		#region EventProperties

		// Event properties
		const string REBOOT_SCANNER = "RebootScanner";
		const string IS_SILENT = "IsSilent";
		const string SCNR_IDENTITY = "ScannerIdentity";
		#endregion

		#region AttributeIds

		// Attribute specific strings
		const string ALL_SCNRS_GROUP = "<scanner><group>*</group></scanner>";
		/// <summary>
		/// IDs are decimal text rather than numbers, so they can be joined with commas straight
		/// into the attrib_list of the input templates; for example, ATTRID_MODEL_NUM followed by
		/// ATTRID_SERIAL_NUM gives "533,534".
		/// </summary>
		const string ATTRID_SERIAL_NUM = "534";
		const string ATTRID_MODEL_NUM = "533";
		const string ATTRID_FIRMWARE_VER = "20004";
		const string ATTRID_TOP_LEVEL_RELEASE_NAME = "20012";
		const string ATTRID_RSM_VER = "20011";
		const string ATTRID_CONFIG_NAME = "616";
		const string ATTRID_SET_DEFAULTS = "6001";
		const string ATTRID_DATE_OF_PROGRAMMING = "614";
		const string ATTRID_DATE_OF_MANUFACTURE = "535";
		const string ATTRID_DEVICE_CLASS = "20007";
		const string ATTRID_SCALE_SERIAL_NUMBER = "991";
		const string ATTRID_SCALE_MODEL_NUMBER = "994";
		const string ATTRID_SCALE_FIRMWARE = "993";
		const string ATTRID_SCALE_DATE_OF_MANUFACTURER = "992";
		const string ATTRID_SCALE_SERIAL_NUMBER2 = "993";
		const string ATTRID_SCALE_MODEL_NUMBER2 = "998";
		const string ATTRID_SCALE_PRESENT = "965";
		const string ATTRID_RSM_VERSION = "20011";
		/// <summary>
		/// Family names are matched as text; the internal ones are also visible to other types in
		/// the same assembly, while the rest stay private to this class.
		/// </summary>
		const string SCNR_FAM_DS6707 = "DS6707";
		const string SCNR_FAM_LS9208 = "LS9208";
		internal const string SCNR_FAM_4278 = "4278";
		internal const string SCNR_FAM_3578 = "3578";
		internal const string SCNR_FAM_LS4278 = "LS4278";
		internal const string SCNR_FAM_STB4278 = "STB4278";
		internal const string SCNR_FAM_STB3578 = "STB3578";
		#endregion

		#region ErrorStrings

		// Error strings
		public const string INVALID_IP_ADDRESS_RANGE = "Invalid IP Address range"; 
		/// <summary>
		/// Public const strings are copied into every assembly that uses them when that assembly is
		/// compiled, so changing this text means rebuilding those callers. The compiler joins the
		/// pieces, and the doubled \r\n puts a blank line under the headline, with one reason per
		/// line after it.
		/// </summary>
		public const string CONNECTION_FAILURE = "Failed to connect\r\n\r\nPossible Reasons:" +
											 "\r\n- Host Name or IP Address may be incorrect" +
											 "\r\n- Currently logged-on user credentials may not be sufficient" +
											 "\r\n- Firewall group policies of remote host may not be configured";
		public const string EVENT_SUBSCRIPTION_FAILURE = "Failed to Subscribe for Events\r\n\r\nPossible Reasons:" +
													 "\r\n- Currently logged-on user credentials may not be sufficient" +
													 "\r\n- Firewall group policies of remote host may not be configured";
		public const string HOST_NOT_REGISTERED = "There was no host registered for the given IP address";
		public const string SCANNER_SEARCH_ERROR = "Error occurred when searching for scanners";
		public const string ERROR_GETTING_OUTPUT = "Management error getting output results";
		public const string ERROR_SETTING_INPUT = "Management error setting input";
		public const string MANAGEMENT_ERROR = "Management error";
		public const string METHOD_CANCELLED = "Method was cancelled by caller";
		public const string SCANNER_NOT_FOUND = "Scanner not found";
		public const string ATTRIBUTE_IDENTITIES_MISSING = "Error obtaining identities";
		public const string FIRMWARE_UPDATE_FAILURE = "Firmware update failed";
		public const string ERROR_STATUS_CODE = "Error status code";
		public const string METHOD_FAILURE = "Method failed";
		public const string INVALID_PARAMETER = "Invalid Parameter";
		#endregion

		#region AttriblistTags

		// AttribList tags
		const string TAG_NAME_ATTRIBUTE_LIST = "attrib_list";
		/// <summary>
		/// Element names used when walking attribute-list XML; XML names are case-sensitive, so
		/// each must match the tag text exactly.
		/// </summary>
		const string TAG_NAME_ATTRIBUTE = "attribute";
		const string TAG_NAME_ATTRID = "id";
		const string TAG_NAME_ATTRNAME = "name";
		const string TAG_NAME_ATTRVAL = "value";
		const string TAG_NAME_SCANNER = "scanner";
		const string TAG_NAME_SCANNERS = "scanners";
		const string TAG_NAME_SCANNERID = "scannerID";
		const string TAG_NAME_SERIAL = "serialnumber";
		const string TAG_NAME_PNP = "pnp";
		const string TAG_NAME_GUID = "GUID";
		const string TAG_NAME_MODEL = "modelnumber";

		// AttribList Out tags
		const string TAG_NAME_STATUS = "status";
		/// <summary>
		/// Tags read from output attribute lists; the start and end tag literals below let an
		/// element be found by plain text search as well as by parsing.
		/// </summary>
		const string TAG_NAME_DATATYPE = "datatype";
		const string TAG_NAME_DATALABEL = "datalabel";
		const string TAG_NAME_RAWDATA = "rawdata";
		const string START_TAG_ATTRIB_LIST = "<attrib_list>";
		const string END_TAG_ATTRIB_LIST = "</attrib_list>";
		const string START_TAG_VALUE = "<value>";
		const string END_TAG_VALUE = "</value>";
		#endregion
        
        #region FirmwareUpdateReponseXmlTags
        // Tags 
        const string TAG_NAME_ARGXML = "arg-xml";
        /// <summary>
        /// Element names looked for in firmware update event XML. TAG_NAME_FU_STATUS has the same
        /// text as TAG_NAME_STATUS, so either constant finds the same element name.
        /// </summary>
        const string TAG_NAME_FU_SESS_START = "sess_start";
        const string TAG_NAME_FU_SESS_END = "sess_end";
        const string TAG_NAME_FU_DL_START = "dl_start";
        const string TAG_NAME_FU_DL_END = "dl_end";
        const string TAG_NAME_FU_DL_PROG = "dl_progress";
        const string TAG_NAME_FU_SESS_INFO = "sess_info";
        const string TAG_NAME_FU_MAX_COUNT = "maxcount";
        const string TAG_NAME_FU_SOFT_COMP = "software_component";
        const string TAG_NAME_FU_PROGRESS = "progress";
        const string TAG_NAME_FU_SIZE = "size";
        const string TAG_NAME_FU_STATUS = "status";
        #endregion

		#region AttribXmlTags
		// Tags for attrib_xml
		const string ATTRIB_SCNR_TYPE = "type";
		#endregion

		#region Registry
		/// <summary>
		/// The key name starts with the hive, which is the full-path form that
		/// Microsoft.Win32.Registry.GetValue takes; level and filepath are both value names under
		/// this one key.
		/// </summary>
		const string LOGING_REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Debug\NGCommRSM.dll";
		const string LOGING_REGISTRY_VALUE = "level";
        const string LOGING_REGISTRY_FILEPATH = "filepath";
		#endregion

		#region FirmwareState
		// Firmware update states
		const string FU_STATUS_SS_STARTED = "Session Started";
		/// <summary>
		/// Firmware update states are plain strings, so code that branches on a state must compare
		/// the exact text, including case and punctuation.
		/// </summary>
		const string FU_STATUS_DL_STARTED = "Download Started";
		const string FU_STATUS_DL_PROGRESS = "Download in Progress";
		const string FU_STATUS_SS_ENDED = "Session Ended";
		const string FU_STATUS_DL_ENDED = "Download Ended";
		const string FU_STATUS_ER_SS_FAILED = "Session Failed";
		const string FU_STATUS_ER_DL_FAILED = "Download Failed";
		const string FU_STATUS_ER_FW_RESIDENT = "Warning: Firmware Resident";
		const string FU_STATUS_ER_FW_UNKNOWN = "Warning: Firmware Unknown";
		const string FU_STATUS_ER_FAILED = "Failed";
		const string FU_STATUS_ER_FILENOTFOUND = "Failed: File Not Found";
		const string FU_STATUS_ER_SCNR_DISCONN = "Failed: Scanner Disconnected";
		const string FU_STATUS_ER_CHECKSUM = "Failed: Checksum Error";
		const string FU_STATUS_ER_DL_UNDERWAY = "Failed: Another firmware download underway";
		#endregion

		#region ScannerTypes

		// Scanner types
		const short SCANNER_TYPE_IBMHID = 6;
		/// <summary>
		/// Type codes are not in numeric order: SNAPI is 2, IBMHID 6, HID 8 and IBMTT 9, and a
		/// value outside these matches none of them.
		/// </summary>
		const short SCANNER_TYPE_HID = 8;
		const short SCANNER_TYPE_IBMTT = 9;
		const short SCANNER_TYPE_SNAPI = 2;
		#endregion

		#region ScannerStates

		// Scanner states
		const short SCANNER_ATTACHED = 0;
		/// <summary>
		/// Attached is 0 and detached is 1, so a zero state means attached.
		/// </summary>
		const short SCANNER_DETACHED = 1;
		#endregion

		#region ScannerModes
		// Scanner Mode Strings
		const string SCANNER_HIDKB = "USBHIDKB";
		/// <summary>
		/// Mode names are text; they pair with the type codes above only by name, and no table
		/// links the two sets.
		/// </summary>
		const string SCANNER_SNAPI = "SNAPI";
		const string SCANNER_IBMHID = "USBIBMHID";
		const string SCANNER_IBMTT = "USBIBMTT";
		#endregion

		#region CoreScannerStatus
		/// <summary>
		/// -1 differs from every other status listed here, so a variable initialised with
		/// CSCNR_STATUS_DEFAULT can be told apart from any of the listed results.
		/// </summary>
		internal const int CSCNR_STATUS_DEFAULT = -1;
		internal const int CSCNR_STATUS_SUCCESS = 0;
		internal const int CSCNR_STATUS_DOWNLOADINPROGRESS = 503;
		internal const int CSCNR_STATUS_FAILURE = 1;
		internal const int CSCNR_STATUS_LOCKED = 10;
		#endregion

		#region CoreScannerConstants
		/// <summary>
		/// 255 is the largest value an unsigned byte holds, so a device count up to this limit fits
		/// in one byte.
		/// </summary>
		const int MAX_NUM_DEVICES = 255;

		/// <summary>Event registration in argument</summary> 
		const string EVENT_REGISTRATION_INARGS = @"<inArgs><cmdArgs><arg-int>5</arg-int><arg-int>1,2,8,16,32</arg-int></cmdArgs></inArgs>";
		/// <summary>Attribute list input argument string template</summary> 
		/// <param name="{0}">scanner ID</param>
		const string ATTRIB_LIST_INARG_TEMPL = @"<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-xml><attrib_list>" +
											ATTRID_MODEL_NUM + "," + ATTRID_SERIAL_NUM + "," + ATTRID_DATE_OF_MANUFACTURE +
											"," + ATTRID_CONFIG_NAME + "," + ATTRID_SCALE_PRESENT + "," +   
											ATTRID_SCALE_SERIAL_NUMBER + "," + ATTRID_SCALE_DATE_OF_MANUFACTURER + "," +  
											ATTRID_SCALE_FIRMWARE + "," + ATTRID_SCALE_MODEL_NUMBER + "," +
											ATTRID_SCALE_MODEL_NUMBER2 + "," +
											ATTRID_RSM_VERSION + ","+ ATTRID_DEVICE_CLASS + "," + ATTRID_FIRMWARE_VER +
											"," + ATTRID_TOP_LEVEL_RELEASE_NAME +
                                            "</attrib_list></arg-xml></cmdArgs></inArgs>";

		/// <summary>
		/// The two full attribute-list templates differ only in that one leaves out
		/// ATTRID_TOP_LEVEL_RELEASE_NAME, while this template asks for the device class alone, with
		/// the scanner ID in {0}. Because the templates are filled by placeholder, any literal
		/// brace added to them would need doubling.
		/// </summary>
		const string ATTRIB_LIST_DEVICE_CLASS = @"<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-xml><attrib_list>" +
                                            ATTRID_DEVICE_CLASS + "</attrib_list></arg-xml></cmdArgs></inArgs>";
		
        /// <summary>
        /// Takes no scanner ID and has no placeholder, so it can be sent as is, without formatting.
        /// </summary>
        const string GET_DEVICE_TOPOLOGY_INARG = @"<inArgs></inArgs>";

		/// <summary>
		/// Unlike the plain topology input, this one carries a scanner ID in {0}.
		/// </summary>
		const string GET_DEVICE_TOPOLOGY_EX_INARG = @"<inArgs><scannerID>{0}</scannerID></inArgs>";
		
		/// <summary>Attribute list input argument string template</summary> 
		/// <param name="{0}">scanner ID</param>
		const string ATTRIB_LIST_INARG_WITHOUT_COMBINED_FW_TEMPL = @"<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-xml><attrib_list>" +
											ATTRID_MODEL_NUM + "," + ATTRID_SERIAL_NUM + "," + ATTRID_DATE_OF_MANUFACTURE +
											"," + ATTRID_CONFIG_NAME + "," + ATTRID_SCALE_PRESENT + "," +   
											ATTRID_SCALE_SERIAL_NUMBER + "," + ATTRID_SCALE_DATE_OF_MANUFACTURER + "," +  
											ATTRID_SCALE_FIRMWARE + "," + ATTRID_SCALE_MODEL_NUMBER + "," +
											ATTRID_SCALE_MODEL_NUMBER2 + "," +
											ATTRID_RSM_VERSION + ","+ ATTRID_DEVICE_CLASS + "," + ATTRID_FIRMWARE_VER +
											"</attrib_list></arg-xml></cmdArgs></inArgs>";
		/// <summary>Beeper/LED control input argument string template</summary> 
		/// <param name="{0}">scanner ID</param>
		/// <param name="{1}">Beeper/LED Code</param>
		const string BEEPER_LED_INARG_TEMPL = @"<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-xml><attrib_list><attribute><id>" +
										"6000" + @"</id><datatype>X</datatype><value>{1}</value></attribute></attrib_list></arg-xml></cmdArgs></inArgs>";
		/// <summary>IBM HID switching input argument string template</summary>
		/// <param name="{0}">scanner ID</param>
		const string SWITCH_TO_IBMHID = @"<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-string>XUA-45001-1</arg-string><arg-bool>TRUE</arg-bool><arg-bool>FALSE</arg-bool></cmdArgs></inArgs>";

		/// <summary>SNAPI switching input argument string template</summary>
		/// <param name="{0}">scanner ID</param>
		const string SWITCH_TO_SNAPI = @"<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-string>XUA-45001-9</arg-string><arg-bool>TRUE</arg-bool><arg-bool>FALSE</arg-bool></cmdArgs></inArgs>";

		/// <summary>Get attributes input argument string template</summary>
		/// <param name="{0}">scanner ID</param>
		/// <param name="{1}">inXml</param>
		const string GET_ATTRIB_INARG_TEMPL = @"<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-xml>{1}</arg-xml></cmdArgs></inArgs>";

		/// <summary>Set attributes input argument string template</summary>
		/// <param name="{0}">scanner ID</param>
		/// <param name="{1}">inXml</param>
		const string SET_ATTRIB_INARG_TEMPL = @"<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-xml>{1}</arg-xml></cmdArgs></inArgs>";

		/// <summary>Input argument of Reboot Scanner</summary>
		/// <param name="{0}">scanner ID</param>
		const string REBOOT_SCANNER_INARG_TEMPL = @"<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-bool>TRUE</arg-bool></cmdArgs></inArgs>";

		/// <summary>Input argument of Set to Defaults</summary>
		/// <param name="{0}">scanner ID</param>
		/// <param name="{1}">value</param>
        const string SET_TO_DEFAULTS_SCANNER_INARG_TEMPL = @"<inArgs><scannerID>{0}</scannerID><cmdArgs><arg-xml>" +
                                            @"<attrib_list><attribute><id>" + ATTRID_SET_DEFAULTS + "</id>" +
                                            @"<datatype>X</datatype><value>{1}</value></attribute>" +
                                            "</attrib_list></arg-xml></cmdArgs></inArgs>";
        /// <summary>
        /// For commands that need only the scanner ID and have no cmdArgs block.
        /// </summary>
        const string NO_CMDARG_TEMPL = @"<inArgs><scannerID>{0}</scannerID></inArgs>";

        /// <summary>
        /// Slots: {0} is the scanner ID, {1} a string argument and {2} an integer argument. Values
        /// go in verbatim, so text containing &lt;, &gt; or &amp; must be XML-escaped first, or the
        /// input is no longer well-formed XML.
        /// </summary>
        const string UPDATE_FIRMWARE_INARG_TEMPL = @"<inArgs><scannerID>{0}</scannerID>" +
                                                   @"<cmdArgs><arg-string>{1}</arg-string>" +
                                                   "<arg-int>{2}</arg-int></cmdArgs></inArgs>";
        #endregion

		#region OpCodes
		/// <summary>
		/// Each operation has its own opcode; all twelve values here are distinct, so a switch on
		/// them cannot have overlapping cases.
		/// </summary>
		const Int32 OP_REGISTER_FOR_EVENTS = 1001;
		const Int32 OP_UNREGISTER_FOR_EVENTS = 1002;
		const Int32 OP_RSM_ATTR_GET = 5001;
		const Int32 OP_RSM_ALL_ATTR_GET = 5000;
		const Int32 OP_RSM_ATTR_SET = 5004;
		const Int32 OP_RSM_ATTR_STORE = 5005;
		const Int32 OP_REBOOT_SCANNER = 2019;
		const Int32 OP_START_NEW_FIRMWARE = 5014;
		const Int32 OP_ABORT_FIRMWARE_UPDATE = 2001;
		const Int32 OP_UPDATE_FIRMWARE = 5018;
		const Int32 OP_GET_DEVICE_TOPOLOGY = 5006;
		const Int32 OP_GET_DEVICE_TOPOLOGY_EX = 5008;
		
		#endregion

		#region ImageConstants
		/// <summary>
		/// A bit mask with only the lowest bit set; test it with a bitwise AND. For example, 0x3
		/// &amp; IMAGE_COMPLETE is 1, so the flag is present.
		/// </summary>
		const Int32 IMAGE_COMPLETE = 0x00000001;
		#endregion

		#region SwitchingConstants
		/// <summary>TT/HID switching reboot mask</summary>
		const Int32 SWITCHING_REBOOT = 0x00000040;
		/// <summary>TT/HID switching complete mask</summary>
		const Int32 SWITCHING_COMPLETE = 0x00000020;
		/// <summary>TT/HID switching SNAPI error mask</summary>
		const Int32 SWITCHING_SNAPI_ERROR = 0x00000008;
		/// <summary>TT/HID switching SNAPI mask</summary>
		const Int32 SWITCHING_SNAPI = 0x00000004;
		/// <summary>TT/HID switching OPOS mask</summary>
		const Int32 SWITCHING_OPOS = 0x00000002;
		/// <summary>TT/HID switching HID KB mask</summary>
		const Int32 SWITCHING_HIDKB = 0x00000001;
		/// <summary>TT/HID switching TT mask</summary>
		const Int32 SWITCHING_TT = 0x00000080;
		#endregion

        #region AutoSwitchException
        /// <summary>
        /// The getter and setter pass the list reference straight through, so changes a caller
        /// makes to the returned list change the manager's own list, and assigning null is accepted
        /// without a check.
        /// </summary>
        public List<int> AutoSwitchExceptionScannerIDList
        {
            get
            {
                return autoSwitchExceptionScannerIDList;
            }
            set
            {
                autoSwitchExceptionScannerIDList = value;
            }

        }
        #endregion

		#region CoreScanner Access
		/// <summary>
		/// Plain field access: setting the property only stores the flag and does not itself open
		/// or release anything.
		/// </summary>
		public bool DirectCoreScannerAccess
		{
			get 
			{ 
				return directCoreScannerAccess; 
			}
			set 
			{ 
				directCoreScannerAccess = value; 
			}
		}
		#endregion

        #region SetAttributes

        /// <summary>
        /// Completed events use the standard AsyncCompletedEventHandler, whose arguments carry
        /// Error, Cancelled and UserState; the userState passed when an operation starts is how a
        /// handler tells concurrent calls apart. A field-like event is null when it has no
        /// subscribers, so raising one needs a null check.
        /// </summary>
        public event System.ComponentModel.AsyncCompletedEventHandler SetAttributesCompleted;

        public event RsmProgressChangedEventHandler SetAttributesProgressChanged;
        #endregion
        #region GetAttributes

        public event System.ComponentModel.AsyncCompletedEventHandler GetAttributesCompleted;
        public event RsmProgressChangedEventHandler GetAttributesProgressChanged;
        #endregion

		#region RegisterHosts

		/// <summary>
		/// Both RegisterHostsAsync overloads below start the same RegisterHosts worker, so they
		/// share this pair of events.
		/// </summary>
		public event System.ComponentModel.AsyncCompletedEventHandler RegisterHostsCompleted;

		public event RegisterHostsProgressChangedEventHandler RegisterHostsProgressChanged;

		
		#endregion

        #region UpdateFirmware

        /// <summary>
        /// Uses its own progress handler type rather than the shared
        /// RsmProgressChangedEventHandler.
        /// </summary>
        public event System.ComponentModel.AsyncCompletedEventHandler UpdateFirmwareCompleted;

        public event UpdateFirmwareProgressChangedEventHandler UpdateFirmwareProgressChanged;

        #endregion

        #region ActivateNewFirmware

        public event System.ComponentModel.AsyncCompletedEventHandler ActivateNewFirmwareCompleted;

        public event RsmProgressChangedEventHandler ActivateNewFirmwareProgressChanged;

        #endregion

		#region UnregisterHosts

		public event System.ComponentModel.AsyncCompletedEventHandler UnregisterHostsCompleted;

		public event UnregisterHostsProgressChangedEventHandler UnregisterHostsProgressChanged;

		#endregion

		#region DiscoverScanners

		public event DiscoverScannersProgressChangedEventHandler DiscoverScannersProgressChanged;

		public event System.ComponentModel.AsyncCompletedEventHandler DiscoverScannersCompleted;

		#endregion

		#region ScannerDiscoveryEvent

		/// <summary>
		/// ScannerFound and ScannerLost share one handler type, so a method with the same signature
		/// can serve both.
		/// </summary>
		public event ScannerDiscoveryEventHandler ScannerFound;

		public event ScannerDiscoveryEventHandler ScannerLost;

		#endregion

		#region ScannerNotificationEvent

		public event ScannerNotificationEventHandler ScannerNotificationEventOccured;
		#endregion

		#region BarcodeDataEvent
		public event BarcodeDataEventHandler BarcodeDataEvent;
        #endregion

        #region GetAttributeIdentities

        public event RsmProgressChangedEventHandler GetAttributeIdentitiesProgressChanged;

        public event System.ComponentModel.AsyncCompletedEventHandler GetAttributeIdentitiesCompleted;

        #endregion

		#region GetConfigurations

		public event System.ComponentModel.AsyncCompletedEventHandler GetConfigurationsCompleted;

		public event RsmProgressChangedEventHandler GetConfigurationsProgressChanged;

		#endregion


		#region StoreAttributes
		public event System.ComponentModel.AsyncCompletedEventHandler StoreAttributesCompleted;

		public event RsmProgressChangedEventHandler StoreAttributesProgressChanged;
		#endregion
        
		#region AsyncMethodCalls

		/// <summary>
		/// Cancellation is cooperative: the call only sets Cancelled on the stored AsyncCallState
		/// and does not stop the worker thread, which must check the flag itself. A userState that
		/// is not in callStateCollection is ignored, and no exception is thrown.
		/// </summary>
		public void CancelAsync(Object userState)
		{
			AsyncCallState asyncCallState;
			bool valueExists = callStateCollection.GetValue(userState, out asyncCallState);
			if (valueExists)
			{
				asyncCallState.Cancelled = true;
                // For a firmware update the flag is not enough on its own: a FirmwareUpdateState
                // for the first scanner is queued and the notifier is set, so whatever waits on
                // fwUpdateEventNotifier gets an item to act on. Scanners must hold at least one
                // entry here.
                if (asyncCallState.FirmwareUpdateCalled)
                {
                    FirmwareUpdateState fwUpdateSessionState = new FirmwareUpdateState(asyncCallState.Scanners[0], asyncCallState);
                    // Adding the item and signalling under the same lock means a reader that also
                    // takes fwUpdateEventQueueSync finds the item already queued once it sees the
                    // signal.
                    lock (fwUpdateEventQueueSync)
                    {
                        fwUpdateEventQueue.Add(fwUpdateSessionState);
                        fwUpdateEventNotifier.Set();
                    }
                }
			}
		}

		/// <summary>
		/// Passes both ends of the range to AsyncCallState unchanged; this method does no range
		/// validation itself.
		/// </summary>
		public void RegisterHostsAsync(IPAddress startIpAddress, IPAddress endIpAddress, object userState)
		{
			Thread workerThread = new Thread(new ParameterizedThreadStart(RegisterHosts));
			// Background threads do not keep the process alive, so an unfinished registration ends
			// when the application exits.
			workerThread.IsBackground = true;
			AsyncCallState asyncCallState = new AsyncCallState(userState, workerThread, startIpAddress, endIpAddress);
			// The call state is stored before Start, so CancelAsync with the same userState can
			// find it even if the thread runs at once; userState is the lookup key.
			callStateCollection.AddValue(userState, asyncCallState);
			workerThread.Start(asyncCallState);
		}

		/// <summary>
		/// Single-host form; it is the same as the range overload except that AsyncCallState is
		/// built from one address.
		/// </summary>
		public void RegisterHostsAsync(IPAddress hostIpAddress, object userState)
		{
			Thread workerThread = new Thread(new ParameterizedThreadStart(RegisterHosts));
			workerThread.IsBackground = true;
			AsyncCallState asyncCallState = new AsyncCallState(userState, workerThread, hostIpAddress);
			callStateCollection.AddValue(userState, asyncCallState);
			workerThread.Start(asyncCallState);
		}
		#endregion
	}
}
