/*
 * Raw status codes from CoreScanner calls, named so that TranslateCoreScannerStatus can map them
 * onto the public ResponseStatusValues. A code with no member here still reaches that switch as a
 * plain integer and falls to its default case.
 */
namespace NGCommRSM
{
  internal enum CoreScannerStatus
  {
    Success                             = 0,
    ErrorInvalidArg                     = 107,
    ErrorInvalidScannerId               = 108,
    ErrorDeviceUnavailable              = 112,
    ErrorInvalidOpcode                  = 113,
    ErrorInvalidType                    = 114,
    ErrorOperationFailed                = 117,
    ErrorRequestFailed                  = 118,
    ErrorAlreadyOpened                  = 200,
    ErrorInvalidInXml                   = 300,
    ErrorXmlInvalidArg                  = 308,
    ErrorXmlInXmlExceedLength           = 310,
    ErrorXmlExceedBufferLength          = 311,
    ErrorFwInvalidDatfile               = 500,
    ErrorFwUpdateFailedInScnr           = 501,
    ErrorFwReadFailedDatfile            = 502,
    ErrorFwUpdateInProgress             = 503,
    ErrorFwUpdateAlreadyAborted         = 504,
    ErrorScnrDisconnectedDuringFWUpdate = 506,
    StatusFwSwcompResident              = 600
  }
}
