using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.Cache
{
  /// <summary>
  /// Records of a table cached by the value of an ID field (a route ID, a line ID...): <see cref="Load"/> queries the
  /// records of the IDs not loaded yet, in batches, and <see cref="Get"/> returns those of one ID, loading it when needed.
  /// A record is cached once, by its object ID.
  /// </summary>
  public abstract class IdBasedRecordCache<T>
  {
    private const int BatchSize = 1000;

    private readonly Dictionary<string, List<T>> _recordsByKey = new Dictionary<string, List<T>>();
    private readonly HashSet<string> _loadedKeys = new HashSet<string>();
    private readonly HashSet<int> _recordIds = new HashSet<int>();

    /// <summary>The field whose values key the cache.</summary>
    protected string IdFieldName { get; set; }

    /// <summary>True when the ID field holds text (its values are quoted in queries).</summary>
    protected bool IsStringId { get; set; }

    /// <summary>When set, only the records in effect at this date are cached.</summary>
    public DateTime? TemporalViewDate { get; set; }

    /// <summary>
    /// Queries the records whose ID field has one of the values; values already loaded are skipped.
    /// </summary>
    public void Load(IEnumerable<string> ids)
    {
      List<string> keys = ids.Where(id => !string.IsNullOrEmpty(id) && !_loadedKeys.Contains(id)).Distinct().ToList();
      for (int start = 0; start < keys.Count; start += BatchSize)
      {
        Query(keys.BuildSqlInClause(start, start + BatchSize, IdFieldName, IsStringId));
      }
      _loadedKeys.UnionWith(keys);
    }

    /// <summary>
    /// The records of the ID (none when there are none).
    /// </summary>
    public IEnumerable<T> Get(string id)
    {
      if (string.IsNullOrEmpty(id)) return Enumerable.Empty<T>();
      if (!_loadedKeys.Contains(id)) Load(new[] { id });

      List<T> records;
      return _recordsByKey.TryGetValue(id, out records) ? records : Enumerable.Empty<T>();
    }

    /// <summary>
    /// All the cached records.
    /// </summary>
    public IEnumerable<T> GetAll()
    {
      return _recordsByKey.Values.SelectMany(records => records);
    }

    /// <summary>
    /// Reads the records that satisfy the where clause and adds them with <see cref="AddRecordToCache"/>.
    /// </summary>
    protected abstract void Query(string whereClause);

    /// <summary>
    /// Caches the record under the key, unless a record of the same object ID (when not -1) is cached already.
    /// </summary>
    protected void AddRecordToCache(int id, string key, T record)
    {
      if (id != -1 && !_recordIds.Add(id)) return;
      _recordsByKey.GetOrAdd(key).Add(record);
    }
  }
}
