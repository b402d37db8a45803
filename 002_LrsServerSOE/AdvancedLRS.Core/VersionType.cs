namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// Names of the version parameters, as reported in messages about a version that cannot be opened.
  /// </summary>
  public static class VersionType
  {
    public const string gdbVersion = "gdbVersion";
  }
}
