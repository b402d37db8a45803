namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// The database kind behind a workspace; it decides how SQL literals (dates) are written.
  /// </summary>
  public enum DBMSType
  {
    Unknown,
    FileGDB,
    Oracle,
    Oracle10Plus,
    Oracle11Plus,
    Oracle12Plus
  }
}
