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
    /// The current date and time of the database behind the workspace (the local time when the workspace
    /// cannot tell it).
    /// </summary>
    public static DateTime GetDatabaseCurrentTime(IWorkspace workspace)
    {
      object now = (workspace as IDatabaseConnectionInfo2)?.ConnectionCurrentDateTime;
      return now is DateTime dateTime ? dateTime : DateTime.Now;
    }
  }
}
