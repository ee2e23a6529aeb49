namespace NGCommRSM
{
  /// <summary>
  /// Defines Enum for trace levels of logged event data
  /// </summary>
  internal enum OPTraceLevels
  {
    /// <summary>
    /// Values start at 3, so a default-initialized value matches none of them.
    /// </summary>
    Data1 = 3,
    Data2 = 4,
    Data3 = 5
  }
}
