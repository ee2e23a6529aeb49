namespace NGCommRSM
{
  /// <summary>
  /// Defines the levels of logged messages
  /// </summary>
  internal static class StringResource
  {
    /// <summary>
    /// These are consts, so their values are copied into each use at compile time.
    /// </summary>
    internal const int MESSAGE_TYPE_ERROR = 1;
    internal const int MESSAGE_TYPE_DEBUG = 3;
  }
}
