using System;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.Solutions.AdvancedLRS.Core.DAL
{
  /// <summary>
  /// Geodatabase helpers.
  /// </summary>
  public static class GdbUtil
  {
    /// <summary>
    /// The current date and time of the database behind the workspace.
    /// </summary>
    public static DateTime GetDatabaseCurrentTime(IWorkspace workspace)
    {
      return (DateTime)((IDatabaseConnectionInfo2)workspace).ConnectionCurrentDateTime;
    }
  }
}
