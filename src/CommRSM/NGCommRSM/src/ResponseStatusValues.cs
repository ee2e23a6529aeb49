/*
 * Public result codes for scanner operations. Default (-1) is the status of a response that has
 * not been given one, as the one-argument ScannerResponse constructor shows, and Success is 0.
 * TranslateCoreScannerStatus maps CoreScanner codes onto these. The WMI firmware handler casts the
 * event's raw Status number straight to this type, so a number with no member here passes through
 * as an unnamed value.
 */
using System;

namespace NGCommRSM
{
  /// <summary>
  /// Defines Enum for Response Action Status values
  /// </summary>
  public enum ResponseStatusValues
  {
    Default                         = -1,
    Success                         = 0,
    GenericFailure                  = 1,
    FileNotFound                    = 106,
    ManagementError                 = 107,
    FirmwareUpdateError             = 108,
    FileChecksumError               = 109,
    FirmwareAlreadyResident         = 110,
    FirmwareUnknown                 = 111,
    ScannerUnreachable              = 112,
    InvalidParameter                = 114,
    ServerBusy                      = 115,
    SchemaNotFound                  = 116,
    FirmwareDownloadAlreadyUnderway = 118,
    DriverResponseEmpty             = 122,
    RequestFailedInDriver           = 123,
    RequestFailedInScanner          = 124,
    FirmwareUpdateAborted           = 125,
    MethodNotSupported              = 130,
    PropertyNotSupported            = 131,
    HostRegistrationFailure         = 140,
    ScnrDisconnectedDuringFWUpdate  = 141,
    CoreScannerOpenFailure          = 1000,
    CoreScannerGetScannersFailure   = 1001,
    CoreScannerExecMethodFailure    = 1002
  }
}
