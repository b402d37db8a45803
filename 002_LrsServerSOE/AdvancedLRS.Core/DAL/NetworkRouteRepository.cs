using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.DAL
{
  /// <summary>
  /// Reads the routes of a network from its feature class (or from the given table, e.g. the network
  /// feature class of a version), limited to the routes that exist at TemporalViewDate (now when it is null).
  /// </summary>
  public class NetworkRouteRepository
  {
    private readonly Network _network;
    private readonly ITable _table;
    private readonly Dictionary<int, NetworkRoute> _cache;

    /// <param name="lrs">The LRS of the network.</param>
    /// <param name="networkId">The network ID.</param>
    /// <param name="useCache">True to keep the routes read, so that a route read again is the same object.</param>
    /// <param name="temporalTable">The table of the routes; the network feature class of the LRS workspace when null.</param>
    public NetworkRouteRepository(Lrs lrs, int networkId, bool useCache = false, ITable temporalTable = null)
    {
      _network = lrs.Networks.FirstOrDefault(network => network.NetworkId == networkId);
      if (_network == null)
        throw new ArgumentException("The LRS '" + lrs.Name + "' has no network with ID " + networkId + ".", nameof(networkId));

      _table = temporalTable ?? (ITable)DynamicFeatureClass.GetNetworkFeatureClass(lrs, _network, null);
      _cache = useCache ? new Dictionary<int, NetworkRoute>() : null;
    }

    /// <summary>The date at which the routes must exist; null for now.</summary>
    public DateTime? TemporalViewDate { get; set; }

    /// <summary>The routes that the filter selects (all routes when it is null) and that exist at TemporalViewDate.</summary>
    public List<NetworkRoute> GetMultipleAsList(IQueryFilter filter, bool recycleCursors = false)
    {
      filter = filter ?? new QueryFilterClass();
      filter.AppendTemporalFilter(_network.FromDateFieldName, _network.ToDateFieldName, TemporalViewDate, ((IDataset)_table).Workspace);

      IFields fields = _table.Fields;
      int routeIdIndex = fields.FindField(_network.PersistedFeatureClassRouteIdFieldName);
      int routeNameIndex = _network.SupportsRouteName ? FindField(fields, _network.RouteNameFieldName) : -1;
      int fromDateIndex = FindField(fields, _network.FromDateFieldName);
      int toDateIndex = FindField(fields, _network.ToDateFieldName);
      bool lines = _network.SupportsLines;
      int lineIdIndex = lines ? FindField(fields, _network.LineIdFieldName) : -1;
      int lineNameIndex = lines ? FindField(fields, _network.LineNameFieldName) : -1;
      int lineOrderIndex = lines ? FindField(fields, _network.LineOrderFieldName) : -1;

      var result = new List<NetworkRoute>();
      ICursor cursor = _table.Search(filter, recycleCursors);
      try
      {
        IRow row;
        while ((row = cursor.NextRow()) != null)
        {
          NetworkRoute route;
          if (_cache != null && row.HasOID && _cache.TryGetValue(row.OID, out route))
          {
            result.Add(route);
            continue;
          }

          route = new NetworkRoute
          {
            RouteId = ToStringValue(row, routeIdIndex),
            RouteName = ToStringValue(row, routeNameIndex),
            FromDate = ToDateValue(row, fromDateIndex),
            ToDate = ToDateValue(row, toDateIndex),
            LineId = ToStringValue(row, lineIdIndex),
            LineName = ToStringValue(row, lineNameIndex),
            LineOrder = ToIntValue(row, lineOrderIndex),
            Shape = (row as IFeature)?.Shape
          };
          if (recycleCursors && route.Shape != null)
            route.Shape = route.Shape.Clone();   // the recycled feature keeps no shape of its own
          if (_cache != null && row.HasOID)
            _cache[row.OID] = route;
          result.Add(route);
        }
      }
      finally
      {
        (cursor as IDisposable)?.Dispose();
      }
      return result;
    }

    private static int FindField(IFields fields, string name)
    {
      return string.IsNullOrEmpty(name) ? -1 : fields.FindField(name);
    }

    private static object GetValue(IRow row, int index)
    {
      if (index < 0)
        return null;
      object value = row.get_Value(index);
      return value is DBNull ? null : value;
    }

    private static string ToStringValue(IRow row, int index)
    {
      object value = GetValue(row, index);
      return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static DateTime? ToDateValue(IRow row, int index)
    {
      object value = GetValue(row, index);
      return value == null ? (DateTime?)null : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
    }

    private static int? ToIntValue(IRow row, int index)
    {
      object value = GetValue(row, index);
      return value == null ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }
  }
}
