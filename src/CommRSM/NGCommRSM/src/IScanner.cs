using System.Net;
using System.Collections.Generic;
using System.Linq;

namespace NGCommRSM
{
  /// <summary>
  /// Scanner interface
  /// </summary>
  public interface IScanner
  {    
    string SerialNumber { get; }
    string Model { get; }
    IPAddress HostIpAddress { get; }
    string Firmware { get; }
    string ConfigName { get; }
    string ManufactureDate { get; }  
    /// <summary>
    /// In Scanner this is the trimmed model joined to the trimmed serial number, and
    /// ScannerCollection indexes scanners by it.
    /// </summary>
    string Key { get; }
    string DateOfFirstElectronicProgramming { get; }
    string ScannerType { get; }
    bool IsRSM2 { get; }
    /// <summary>
    /// TranslateCoreScannerStatus writes the firmware update status into this dictionary under
    /// FWUP_STATUS.
    /// </summary>
    Dictionary<string, string> Properties { get; }
    /// <summary>
    /// Attributes and their values queried from the scanner
    /// </summary>
    Dictionary<string, string> Attributes { get; }
    /// <summary>
    /// Identifier uniquely identifier among RSM discovered scanners
    /// </summary>
    int Id { get; }
    int ParentScannerID { get; }
    int BluetoothState { get; }
    Dictionary<string, string> ParentScanner { get;}
    List<Dictionary<string, string>> ChildScanners { get;}

  }
}
