using System;

namespace NGCommRSM
{
  /// <summary>
  /// Defines Enum for scanner discovery status values
  /// </summary>
  public enum DiscoveryStatusValues
  {    
    /// <summary>
    /// WmiDiscoveryEventsHandler maps a WMI Status of "0" to DeviceLost and "1" to DeviceFound.
    /// </summary>
    DeviceLost = 0,
    DeviceFound = 1
  }
}
