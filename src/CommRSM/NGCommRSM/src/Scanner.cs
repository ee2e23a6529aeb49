/*
 * Holds one discovered scanner: identity fields set at construction, mutable property and
 * attribute maps, parent and child data, and the last operation performed. Key, built from the
 * trimmed model and serial, is how ScannerCollection and the firmware state lookup find a device.
 * ReadProperties copies WMI property values into Properties as strings, and ToString flattens the
 * whole scanner into one comma-separated line.
 */
using System;
using System.Net;
using System.Text;
using System.Management;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NGCommRSM
{       
  public class Scanner : IScanner
  {
    /// <summary>
    /// Short form: firmware, manufacture date, config name and first programming date become empty
    /// strings and isRSM2 is false, while Key is still built from model and serial.
    /// </summary>
    public Scanner(IPAddress hostIpAddress, string serialNumber, string model) 
      : this(hostIpAddress, serialNumber, model, string.Empty, string.Empty, string.Empty, string.Empty, false)
    {        
    }

    /// <summary>
    /// The maps and list are created with the object, so they are never null unless a setter
    /// assigns null.
    /// </summary>
    private Dictionary<string, string> parentScanner = new Dictionary<string, string>(); // Key Value pair of properties
    private List<Dictionary<string, string>> childScanners = new List<Dictionary<string, string>>();

    private Dictionary<string, string> properties = new Dictionary<string, string>(); // Key Value pair of properties 

    private Dictionary<string, string> attributes = new Dictionary<string, string>();

    public Scanner(IPAddress hostIpAddress, string serialNumber, string model, string firmware,
                string manufactureDate, string configName, string dateOfFirstProgramming, bool isRSM2)
    {
      this.serialNumber = serialNumber;
      this.model = model;
      this.hostIpAddress = hostIpAddress;
      this.firmware = firmware;
      this.manufactureDate = manufactureDate;
      this.configName = configName;
      // CreateKey calls Trim on both values, so a null model or serial throws here.
      this.key = CreateKey(model, serialNumber);
      this.dateOfFirstElectronicProgramming = dateOfFirstProgramming;
      // Creation time is captured once; ToString appends it to Key to form a value that tells
      // apart instances of the same device.
      this.dateTimeStamp = System.DateTime.Now.ToString("yy-MM-dd HHmm", System.Globalization.CultureInfo.InvariantCulture);   
      this.isRSM2 = isRSM2;
      
    }

    public int ParentScannerID
    {
      get { return parentScannerID; }
      set { parentScannerID = value; }
    }

    public Dictionary<string, string> ParentScanner
    {
      get { return parentScanner; }
      set { parentScanner = value; }
    }

    public List<Dictionary<string, string>> ChildScanners
    {
      get { return childScanners; }
      set { childScanners = value; }
    }

    public int BluetoothState
    {
      get { return bluetoothState; }
      set { bluetoothState = value; }
    }
  
    /// <summary>
    /// Trims each part and joins them with no separator, so model "AB" with serial "12" and model
    /// "A" with serial "B12" both give the key "AB12".
    /// </summary>
    public static string CreateKey(string model, string serial)
    {
        return model.Trim() + serial.Trim();
    }

    internal void ReadProperties(PropertyDataCollection propertyCollection)
    {
      object value;
      foreach (PropertyData data in propertyCollection)
      {
        value = data.Value;
        if (value == null)
        {
          value = string.Empty;
        }

        // some values can't be retreieved, such as Status, simply ignore them
        try
        {
          // Assigning by name overwrites earlier values, so reading again refreshes the map; a
          // ToString that throws skips only that property and keeps any older value for its name.
          this.properties[data.Name] = value.ToString();
        }
        catch
        {
          // nothing
        }
      }
    }
    
    #region IScanner Members

    /// <summary>
    /// SerialNumber, Model, HostIpAddress and Key are fixed at construction, while ConfigName,
    /// Firmware, ManufactureDate, IsRSM2 and the programming date can be changed only from inside
    /// this assembly.
    /// </summary>
    public string SerialNumber
    {
      get { return serialNumber; }
    }

    public string Model
    {
      get { return model; }
    }

    public string ConfigName
    {
      get
      {
        return configName;
      }
      internal set
      {
        configName = value;
      }
    }

    public string Firmware
    {
      get
      {
        return firmware;
      }
      internal set
      {
        firmware = value;
      }
    }

    public IPAddress HostIpAddress
    {
      get { return hostIpAddress; }
    }

    public string ManufactureDate
    {
      get
      {
        return manufactureDate;
      }
      internal set
      {
        manufactureDate = value;
      }
    }

    public string Key
    {
      get { return key; }
    }

    public bool IsRSM2
    {
      get { return isRSM2; }
      internal set { isRSM2 = value; }
    }

    internal string AttributeIdentities
    {
      get { return attributeIdentities; }
      set { attributeIdentities = value; }
    }

    internal string ConfigQueryString
    {
      get { return configQueryString; }
      set { configQueryString = value; }
    }

    public string DateOfFirstElectronicProgramming
    {
      get { return dateOfFirstElectronicProgramming; }
      internal set { dateOfFirstElectronicProgramming = value; }
    }

    public string DateTimeStamp
    {
      get { return dateTimeStamp; }
    }
    public OperationPerformed LastOperation
    {
      get
      {
        return this.lastOperation;
      }
      set
      {
        this.lastOperation = value;
      }
    }

    /// <summary>
    /// The setter replaces the whole map, so code holding the old dictionary keeps seeing the old
    /// one; TranslateCoreScannerStatus writes through this getter.
    /// </summary>
    public Dictionary<string, string> Properties
    {
      get
      {
        return properties;
      }
      set
      {
        properties = value;
      }
    }

    #endregion

    #region IScannerAttributes Members    

    public Dictionary<string, string> Attributes
    {
      get
      {
        return this.attributes;
      }
      internal set
      {
        this.attributes = value;
      }
    }

    #endregion
    #region IScanner Members    
    
    /// <summary>
    /// ScannerCollection.GetScanner(int) finds a scanner by this value with a linear search and
    /// returns the first match.
    /// </summary>
    public int Id
    {
      get
      {
        return id;
      }
      set
      {
        id = value;
      }
    }

    public string ScannerType { get; set; }
    #endregion

    /// <summary>
    /// Builds a "{name,value} " group for each property, then joins model, serial, manufacture
    /// date, firmware, config name, first programming date, time stamp, key plus time stamp, last
    /// operation and the property groups with ", "; properties A=1 and B=2 end the line with "{A,1}
    /// {B,2} ".
    /// </summary>
    public override string ToString()
    {
        StringBuilder props = new StringBuilder();
        foreach (KeyValuePair<string, string> objkey in properties)
        {
            props.Append("{");
            props.Append(objkey.Key);
            props.Append(",");
            props.Append(objkey.Value);
            props.Append("} ");
        }

        string result = string.Format("{0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}", this.model, this.serialNumber, 
        this.manufactureDate, this.firmware, this.configName, this.dateOfFirstElectronicProgramming, this.dateTimeStamp, 
        this.key + this.dateTimeStamp, this.lastOperation, props.ToString());

        return result;
    }
    #region private members

    private string serialNumber;
    private string model;
    private IPAddress hostIpAddress;
    private string firmware;
    private string configName;
    private string manufactureDate;
    private string attributeIdentities;
    private string configQueryString;
    private string key;
    private string dateOfFirstElectronicProgramming;   
    private string dateTimeStamp;
    /// <summary>
    /// Starts as non (0) until LastOperation is set.
    /// </summary>
    private OperationPerformed lastOperation;       
    private int bluetoothState;
    private bool isRSM2;
    private int id;
    private int parentScannerID;
    #endregion
  }
}
