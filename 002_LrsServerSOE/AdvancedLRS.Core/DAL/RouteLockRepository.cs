/*
 * Maps rows of the lock table to RouteLock objects and back. The constructor opens the table and
 * looks up each column index once, and reads, inserts and ownership changes reuse those indexes.
 * Deletes and transfers select rows by object ID through IN clauses built in batches by
 * ObjectIdClauses, so they only reach locks that were already stored. Every cursor is released in
 * a finally block, even when reading or storing a row throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.DAL
{
  /// <summary>
  /// Reads and writes the route locks of an LRS: the records of its table Lrs_Locks
  /// (ObjectId, NetworkId, RouteId, LockUser, LockVersion, LockDateTime, EventFeatureClass).
  /// </summary>
  public class RouteLockRepository
  {
    private const string LocksTableName = "Lrs_Locks";
    /// <summary>
    /// Caps the object IDs per IN clause: 2,500 stored locks give three clauses, of 1000, 1000 and
    /// 500 IDs.
    /// </summary>
    private const int BatchSize = 1000;

    private readonly ITable _table;
    private readonly string _currentUser;
    private readonly int _networkIdIndex;
    private readonly int _routeIdIndex;
    private readonly int _lockUserIndex;
    private readonly int _lockVersionIndex;
    private readonly int _lockDateTimeIndex;
    private readonly int _eventFeatureClassIndex;

    /// <param name="workspace">The LRS workspace (its lock root version holds the locks).</param>
    /// <param name="userSchemaPrefix">The prefix of the LRS tables.</param>
    /// <param name="currentUser">The lock user name of the user who makes the request.</param>
    public RouteLockRepository(IFeatureWorkspace workspace, string userSchemaPrefix, string currentUser)
    {
      // A null prefix is taken as empty, so the table name is then just the lock table name.
      _table = workspace.OpenTable((userSchemaPrefix ?? "") + LocksTableName);
      _currentUser = currentUser;
      _networkIdIndex = _table.FindField("NetworkId");
      _routeIdIndex = _table.FindField("RouteId");
      _lockUserIndex = _table.FindField("LockUser");
      _lockVersionIndex = _table.FindField("LockVersion");
      _lockDateTimeIndex = _table.FindField("LockDateTime");
      _eventFeatureClassIndex = _table.FindField("EventFeatureClass");
    }

    /// <summary>The locks that the filter selects (all locks when it is null).</summary>
    public List<RouteLock> GetMultipleAsList(IQueryFilter filter, bool recycleCursors = false)
    {
      var result = new List<RouteLock>();
      // With recycleCursors the cursor may reuse one row object, which is safe here because
      // ToRouteLock copies every value out before the next fetch.
      ICursor cursor = _table.Search(filter, recycleCursors);
      try
      {
        IRow row;
        while ((row = cursor.NextRow()) != null)
          result.Add(ToRouteLock(row));
      }
      finally
      {
        ComReleaser.ReleaseCOMObject(cursor);
      }
      return result;
    }

    /// <summary>Stores new locks; each gets the ObjectId of its record.</summary>
    public void Add(IList<RouteLock> locks)
    {
      foreach (RouteLock rlock in locks)
      {
        IRow row = _table.CreateRow();
        row.set_Value(_networkIdIndex, rlock.NetworkId);
        row.set_Value(_routeIdIndex, rlock.RouteId);
        row.set_Value(_lockUserIndex, rlock.LockUser);
        row.set_Value(_lockVersionIndex, rlock.LockVersion);
        row.set_Value(_lockDateTimeIndex, rlock.LockDateTime);
        // A null or empty feature class name is stored as a database null, not as an empty string.
        row.set_Value(_eventFeatureClassIndex, string.IsNullOrEmpty(rlock.EventFeatureClass) ? (object)DBNull.Value : rlock.EventFeatureClass);
        row.Store();
        // The new OID is written back so that Delete and TransferLocksToCurrentUser can later find
        // this lock's row.
        rlock.ObjectId = row.OID;
      }
    }

    /// <summary>Removes the records of the locks.</summary>
    public void Delete(IList<RouteLock> locks)
    {
      // An empty list, or one holding only locks with negative ObjectIds, yields no clause and
      // deletes nothing.
      foreach (string where in ObjectIdClauses(locks))
        _table.DeleteSearchedRows(new QueryFilterClass { WhereClause = where });
    }

    /// <summary>Makes the current user the owner of the locks.</summary>
    public void TransferLocksToCurrentUser(IList<RouteLock> locks)
    {
      foreach (string where in ObjectIdClauses(locks))
      {
        ICursor cursor = _table.Search(new QueryFilterClass { WhereClause = where }, false);
        try
        {
          IRow row;
          while ((row = cursor.NextRow()) != null)
          {
            // Each matched row is changed and stored one at a time through the search cursor.
            row.set_Value(_lockUserIndex, _currentUser);
            row.Store();
          }
        }
        finally
        {
          ComReleaser.ReleaseCOMObject(cursor);
        }
      }
      // The in-memory locks are updated after the rows, including locks with negative ObjectIds
      // whose rows were never touched.
      foreach (RouteLock rlock in locks)
        rlock.LockUser = _currentUser;
    }

    private IEnumerable<string> ObjectIdClauses(IList<RouteLock> locks)
    {
      // Negative IDs are dropped and duplicates removed so each row is named once.
      List<int> ids = locks.Where(rlock => rlock.ObjectId >= 0).Select(rlock => rlock.ObjectId).Distinct().ToList();
      for (int i = 0; i < ids.Count; i += BatchSize)
      {
        // Invariant culture keeps the SQL text independent of the server's regional settings.
        IEnumerable<string> batch = ids.Skip(i).Take(BatchSize).Select(id => id.ToString(CultureInfo.InvariantCulture));
        // For example, IDs 4 and 9 on an OID field OBJECTID give "OBJECTID IN (4,9)".
        yield return _table.OIDFieldName + " IN (" + string.Join(",", batch) + ")";
      }
    }

    private RouteLock ToRouteLock(IRow row)
    {
      // A lock date that is not a DateTime becomes DateTime.MinValue, and text fields that hold no
      // string become null.
      return new RouteLock
      {
        ObjectId = row.OID,
        NetworkId = Convert.ToInt32(row.get_Value(_networkIdIndex), CultureInfo.InvariantCulture),
        RouteId = Convert.ToString(row.get_Value(_routeIdIndex), CultureInfo.InvariantCulture),
        LockUser = row.get_Value(_lockUserIndex) as string,
        LockVersion = row.get_Value(_lockVersionIndex) as string,
        LockDateTime = row.get_Value(_lockDateTimeIndex) is DateTime date ? date : DateTime.MinValue,
        EventFeatureClass = row.get_Value(_eventFeatureClassIndex) as string
      };
    }
  }
}
