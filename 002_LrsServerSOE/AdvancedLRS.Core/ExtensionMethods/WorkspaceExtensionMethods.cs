using System;
using System.Collections.Generic;
using System.Globalization;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods
{
  /// <summary>
  /// Workspace, version and spatial reference access from datasets, and the SQL date literal of each DBMS.
  /// </summary>
  public static class WorkspaceExtensionMethods
  {
    public static IWorkspace GetWorkspace(this IClass dataset)
    {
      // Null when the class is not an IDataset.
      return (dataset as IDataset)?.Workspace;
    }

    /// <summary>
    /// The workspace of the dataset when it is versioned, else null.
    /// </summary>
    public static IVersionedWorkspace GetVersionedWorkspace(this IClass dataset)
    {
      // Null also when the dataset has no workspace.
      return dataset.GetWorkspace() as IVersionedWorkspace;
    }

    public static ISpatialReference GetSpatialReference(this IFeatureClass featureClass)
    {
      return (featureClass as IGeoDataset)?.SpatialReference;
    }

    /// <summary>
    /// The XY tolerance of the feature class's spatial reference; NaN when it has none.
    /// </summary>
    public static double GetXYTolerance(this IFeatureClass featureClass)
    {
      // A feature class with no spatial reference gives NaN here, not an exception.
      return featureClass.GetSpatialReference().GetXYTolerance();
    }

    /// <summary>
    /// The M tolerance of the feature class's spatial reference; NaN when it has none.
    /// </summary>
    public static double GetMTolerance(this IFeatureClass featureClass)
    {
      return featureClass.GetSpatialReference().GetMTolerance();
    }

    /// <summary>
    /// The XY tolerance of the spatial reference; NaN when it has none.
    /// </summary>
    public static double GetXYTolerance(this ISpatialReference spatialReference)
    {
      return spatialReference is ISpatialReferenceTolerance tolerance ? tolerance.XYTolerance : double.NaN;
    }

    /// <summary>
    /// The M tolerance of the spatial reference; NaN when it has none.
    /// </summary>
    public static double GetMTolerance(this ISpatialReference spatialReference)
    {
      return spatialReference is ISpatialReferenceTolerance tolerance ? tolerance.MTolerance : double.NaN;
    }

    /// <summary>
    /// True when the shapes of the feature class have Z values.
    /// </summary>
    public static bool HasZs(this IFeatureClass featureClass)
    {
      int index = featureClass.FindField(featureClass.ShapeFieldName);
      // False when the shape field is not found (-1) or the field has no GeometryDef.
      return index != -1 && featureClass.Fields.get_Field(index).GeometryDef?.HasZ == true;
    }

    /// <summary>
    /// True when both are the same workspace: the same object, or the same database in the same version.
    /// </summary>
    public static bool IsSameWorkspace(this IWorkspace workspace, IWorkspace other)
    {
      // Two nulls count as the same workspace.
      if (ReferenceEquals(workspace, other)) return true;
      if (workspace == null || other == null) return false;
      // Paths and version names are compared ignoring case. Two non-versioned workspaces on the
      // same path match, because both version names are null.
      return string.Equals(workspace.PathName, other.PathName, StringComparison.OrdinalIgnoreCase) &&
             string.Equals((workspace as IVersion)?.VersionName, (other as IVersion)?.VersionName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when users other than the one connected to the workspace hold locks on its version; they are listed in
    /// <paramref name="editingUsers"/>.
    /// </summary>
    public static bool IsVersionBeingEditedByAnotherUser(this IWorkspace workspace, out List<string> editingUsers)
    {
      editingUsers = new List<string>();
      // Null when the workspace does not expose the connected user; then every lock holder is
      // counted as another user. The comparison below is case-sensitive.
      string connectedUser = (workspace as IDatabaseConnectionInfo2)?.ConnectedUser;
      // The workspace must be an IVersion, or this cast throws.
      IEnumLockInfo locks = ((IVersion)workspace).VersionLocks;
      // Reset so that enumeration starts at the first lock.
      locks.Reset();
      ILockInfo lockInfo;
      while ((lockInfo = locks.Next()) != null)
      {
        // Each user is listed once, however many locks that user holds.
        if (lockInfo.UserName != connectedUser && !editingUsers.Contains(lockInfo.UserName)) editingUsers.Add(lockInfo.UserName);
      }
      return editingUsers.Count > 0;
    }

    /// <summary>
    /// True when the parent version changed since the child version was created or last reconciled with it.
    /// </summary>
    public static bool IsParentVersionChanged(this IVersionedWorkspace workspace, string parentVersionName, string childVersionName)
    {
      // Both versions are looked up by name in this workspace.
      return workspace.IsParentVersionChanged(workspace.FindVersion(parentVersionName), workspace.FindVersion(childVersionName));
    }

    /// <summary>
    /// The kind of database behind the workspace: a local geodatabase is a file geodatabase; an Oracle connection is Oracle.
    /// </summary>
    public static DBMSType GetDBMSType(this IWorkspace workspace)
    {
      if (workspace.Type == esriWorkspaceType.esriLocalDatabaseWorkspace) return DBMSType.FileGDB;
      // Only the plain Oracle value is returned here. FormatDateTime also accepts the later Oracle
      // values from other callers.
      return (workspace as IDatabaseConnectionInfo2)?.ConnectionDBMS == esriConnectionDBMS.esriDBMS_Oracle ? DBMSType.Oracle : DBMSType.Unknown;
    }

    /// <summary>
    /// The SQL literal of the date for the DBMS: date '...' for a file geodatabase, TO_DATE('...', ...) for Oracle,
    /// else quoted 'yyyy-MM-dd HH:mm:ss' text (which compares as the dates do where dates are stored as that text).
    /// </summary>
    public static string FormatDateTime(this DateTime date, DBMSType dbmsType)
    {
      // Invariant culture and a 24-hour clock. Fractional seconds are dropped.
      string text = "'" + date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
      switch (dbmsType)
      {
        case DBMSType.FileGDB:
          return "date " + text;
        case DBMSType.Oracle:
        case DBMSType.Oracle10Plus:
        case DBMSType.Oracle11Plus:
        case DBMSType.Oracle12Plus:
          // This format mask matches the text built above.
          return "TO_DATE(" + text + ", 'YYYY-MM-DD HH24:MI:SS')";
        default:
          return text;
      }
    }
  }
}
