namespace NGCommRSM
{
  /// <summary>
  /// Defines Enum for barcode data event status values
  /// </summary>
  public enum StatusValues
  {
    Success = 1
  }
}
