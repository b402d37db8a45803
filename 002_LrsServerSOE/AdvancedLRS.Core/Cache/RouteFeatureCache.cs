using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.Cache
{
  /// <summary>
  /// The routes of a network feature class by route ID: each time slice of a route is one <see cref="NetworkRoute"/>,
  /// ordered by from date. With a TemporalViewDate only the routes in effect at that date are read.
  /// </summary>
  public class RouteFeatureCache : IdBasedRecordCache<NetworkRoute>
  {
    private readonly FieldInfo _routeNameField;
    private readonly FieldInfo _fromDateField;
    private readonly FieldInfo _toDateField;
    private readonly FieldInfo _lineNameField;
    private readonly FieldInfo _lineOrderField;

    protected readonly FieldInfo RouteIdField;
    protected readonly FieldInfo LineIdField;

    private readonly IFeatureClass _featureClass;

    public RouteFeatureCache(Lrs lrs, Network network, IFeatureClass routeFeatureClass)
    {
      _featureClass = routeFeatureClass;

      IFields fields = routeFeatureClass.Fields;
      RouteIdField = new FieldInfo(network.PersistedFeatureClassRouteIdFieldName, fields);
      _routeNameField = new FieldInfo(network.RouteNameFieldName, fields);
      _fromDateField = new FieldInfo(network.FromDateFieldName, fields);
      _toDateField = new FieldInfo(network.ToDateFieldName, fields);
      bool lines = network.SupportsLines;
      LineIdField = new FieldInfo(lines ? network.LineIdFieldName : null, fields);
      _lineNameField = new FieldInfo(lines ? network.LineNameFieldName : null, fields);
      _lineOrderField = new FieldInfo(lines ? network.LineOrderFieldName : null, fields);

      IdFieldName = KeyField.Name;
      IsStringId = fields.IsStringFieldType(IdFieldName);
    }

    /// <summary>The field whose value keys the cache: the route ID.</summary>
    protected virtual FieldInfo KeyField => RouteIdField;

    /// <summary>The order of the routes of one key: by from date (the earliest first).</summary>
    protected virtual IEnumerable<KeyValuePair<int, NetworkRoute>> Order(IEnumerable<KeyValuePair<int, NetworkRoute>> routes)
    {
      return routes.OrderBy(pair => pair.Value.FromDate.HasValue).ThenBy(pair => pair.Value.FromDate);
    }

    protected override void Query(string whereClause)
    {
      IQueryFilter filter = new QueryFilterClass { WhereClause = whereClause };
      filter.SubFields = FieldInfo.GetPresentFields(RouteIdField, _routeNameField, _fromDateField, _toDateField, LineIdField, _lineNameField, _lineOrderField);
      filter.AddFields(_featureClass.OIDFieldName, _featureClass.ShapeFieldName);
      if (TemporalViewDate.HasValue)
        filter.AppendTemporalFilter(_fromDateField.Name, _toDateField.Name, TemporalViewDate, _featureClass.GetWorkspace(), false);

      var routes = new List<KeyValuePair<int, NetworkRoute>>();
      using (var releaser = new ComReleaser())
      {
        IFeatureCursor cursor = _featureClass.Search(filter, false);
        releaser.ManageLifetime(cursor);

        IFeature feature;
        while ((feature = cursor.NextFeature()) != null)
        {
          var route = NetworkRoute.Read(feature, RouteIdField, _routeNameField, _fromDateField, _toDateField, LineIdField, _lineNameField, _lineOrderField);
          routes.Add(new KeyValuePair<int, NetworkRoute>(feature.HasOID ? feature.OID : -1, route));
        }
      }

      foreach (var pair in Order(routes))
      {
        AddRecordToCache(pair.Key, GetKey(pair.Value), pair.Value);
      }
    }

    /// <summary>The key of a route in the cache: its route ID.</summary>
    protected virtual string GetKey(NetworkRoute route)
    {
      return route.RouteId;
    }
  }
}
