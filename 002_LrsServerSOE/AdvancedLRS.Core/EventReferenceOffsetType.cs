namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// How an event table references offsets along its routes besides measures.
  /// </summary>
  public enum EventReferenceOffsetType
  {
    /// <summary>
    /// Events are located by measures only.
    /// </summary>
    None,
    Station
  }
}
