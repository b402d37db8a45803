using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.DAL
{
  /// <summary>
  /// Reads the routes of a network from the given table (e.g. the network feature class of a version), limited to
  /// the routes that exist at TemporalViewDate (now when it is null).
  /// </summary>
  public class NetworkRouteRepository
  {
    private readonly Network _network;
    private readonly ITable _table;

    /// <param name="lrs">The LRS of the network.</param>
    /// <param name="networkId">The network ID.</param>
    /// <param name="useCache">Not used: the routes read are not kept.</param>
    /// <param name="temporalTable">The table of the routes.</param>
    public NetworkRouteRepository(Lrs lrs, int networkId, bool useCache, ITable temporalTable)
    {
      // First throws InvalidOperationException when the LRS has no network with this ID.
      _network = lrs.Networks.First(network => network.NetworkId == networkId);
      _table = temporalTable;
    }

    /// <summary>The date at which the routes must exist; null for now.</summary>
    public DateTime? TemporalViewDate { get; set; }

    /// <summary>The routes that the filter selects and that exist at TemporalViewDate.</summary>
    public List<NetworkRoute> GetMultipleAsList(IQueryFilter filter, bool recycleCursors)
    {
      // Added before Search so that only routes existing at TemporalViewDate are read.
      filter.AppendTemporalFilter(_network.FromDateFieldName, _network.ToDateFieldName, TemporalViewDate, ((IDataset)_table).Workspace);

      IFields fields = _table.Fields;
      bool lines = _network.SupportsLines;
      var routeIdField = new FieldInfo(_network.PersistedFeatureClassRouteIdFieldName, fields);
      // A null name is passed for the fields the network does not support: the route name without
      // SupportsRouteName, and the line fields without SupportsLines.
      var routeNameField = new FieldInfo(_network.SupportsRouteName ? _network.RouteNameFieldName : null, fields);
      var fromDateField = new FieldInfo(_network.FromDateFieldName, fields);
      var toDateField = new FieldInfo(_network.ToDateFieldName, fields);
      var lineIdField = new FieldInfo(lines ? _network.LineIdFieldName : null, fields);
      var lineNameField = new FieldInfo(lines ? _network.LineNameFieldName : null, fields);
      var lineOrderField = new FieldInfo(lines ? _network.LineOrderFieldName : null, fields);

      var result = new List<NetworkRoute>();
      // With recycleCursors, each NextRow call reuses the same row object, so anything kept past
      // the next call has to be copied.
      ICursor cursor = _table.Search(filter, recycleCursors);
      try
      {
        IRow row;
        while ((row = cursor.NextRow()) != null)
        {
          NetworkRoute route = NetworkRoute.Read(row, routeIdField, routeNameField, fromDateField, toDateField, lineIdField, lineNameField, lineOrderField);
          // Only the shape is cloned. Every other value is taken out of the row by Read before the
          // cursor moves on.
          if (recycleCursors && route.Shape != null)
            route.Shape = route.Shape.Clone();   // the recycled feature keeps no shape of its own
          result.Add(route);
        }
      }
      finally
      {
        // Runs even when Read throws, so the cursor is always released.
        ComReleaser.ReleaseCOMObject(cursor);
      }
      return result;
    }
  }
}
