// Stand-in for ArcGIS (ArcObjects Location): a route event source: the rows of an event table as read-only features, each
// located on the route of a route feature class that its route id names, at its measure (point events) or between its measures (line events).
using System;
using System.Collections.Generic;
using System.Globalization;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Location
{
  /// <summary>The route feature class and its route id field.</summary>
  public partial class RouteLocatorClass : IRouteLocator
  {
    public IFeatureClass RouteFeatureClass { get; set; }
    public string RouteIDFieldName { get; set; }
  }

  /// <summary>The event fields: route id, measure (point events) or from and to measures (line events), and the temporal view date.</summary>
  public partial class RouteEventPropertiesClass : IRouteMultiMeasureEventProperties
  {
    public string EventRouteIDFieldName { get; set; }
    public string FromMeasureFieldName { get; set; }
    public string ToMeasureFieldName { get; set; }
    public DateTime? TemporalViewDate { get; set; }
  }

  public partial class RouteEventSourceClass : IRouteEventSource, IFeatureClass, IDataset, IGeoDataset
  {
    readonly RouteLocatorClass _locator;
    readonly RouteEventPropertiesClass _properties;
    readonly FieldsClass _fields;

    public RouteEventSourceClass(ITable eventTable, RouteLocatorClass routeLocator, RouteEventPropertiesClass eventProperties)
    {
      EventTable = eventTable;
      _locator = routeLocator;
      _properties = eventProperties;
      var fields = new List<IField>();
      for (int i = 0; i < eventTable.Fields.FieldCount; i++) fields.Add(eventTable.Fields.get_Field(i));
      fields.Add(new FieldClass { Name = "Shape", AliasName = "Shape", Type = esriFieldType.esriFieldTypeGeometry });
      _fields = new FieldsClass(fields);
    }

    public IRouteLocator RouteLocator { get { return _locator; } }
    public ITable EventTable { get; }
    public IRouteEventProperties EventProperties { get { return _properties; } }

    bool IsLine { get { return !string.IsNullOrEmpty(_properties.ToMeasureFieldName); } }
    public esriGeometryType ShapeType { get { return IsLine ? esriGeometryType.esriGeometryPolyline : esriGeometryType.esriGeometryPoint; } }
    public string ShapeFieldName { get { return "Shape"; } }
    public IFields Fields { get { return _fields; } }
    public int FindField(string name) { return _fields.FindField(name); }
    public bool HasOID { get { return EventTable.HasOID; } }
    public string OIDFieldName { get { return EventTable.OIDFieldName; } }
    public string Name { get { return ((IDataset)EventTable).Name; } }
    public IWorkspace Workspace { get { return ((IDataset)EventTable).Workspace; } }
    public ISpatialReference SpatialReference { get { return ((IGeoDataset)_locator.RouteFeatureClass).SpatialReference; } }

    public IFeatureCursor Search(IQueryFilter filter, bool recycling)
    {
      var spatial = filter as ISpatialFilter;
      IQueryFilter tableFilter = filter;
      if (spatial != null) tableFilter = new QueryFilterClass { WhereClause = spatial.WhereClause };
      // The recycling argument is ignored: each row gives a new feature object, whereas ArcObjects
      // with recycling reuses one feature object for every fetch from the cursor.
      return new EventCursor(this, EventTable.Search(tableFilter, false), spatial?.Geometry);
    }

    IGeometry Locate(IRow eventRow)
    {
      object routeId = eventRow.get_Value(EventTable.FindField(_properties.EventRouteIDFieldName));
      double? from = ToDouble(eventRow.get_Value(EventTable.FindField(_properties.FromMeasureFieldName)));
      double? to = IsLine ? ToDouble(eventRow.get_Value(EventTable.FindField(_properties.ToMeasureFieldName))) : from;
      if (routeId is DBNull || !from.HasValue || !to.HasValue) return null;

      string where = _locator.RouteIDFieldName + " = '" + Convert.ToString(routeId, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
      IFeatureCursor routes = _locator.RouteFeatureClass.Search(new QueryFilterClass { WhereClause = where }, false);
      try
      {
        IFeature route;
        while ((route = routes.NextFeature()) != null)
        {
          var segmentation = (IMSegmentation)route.Shape;
          if (IsLine)
          {
            var part = (IGeometry)segmentation.GetSubcurveBetweenMs(from.Value, to.Value);
            if (!part.IsEmpty) return part;
          }
          else
          {
            IGeometryCollection points = segmentation.GetPointsAtM(from.Value, 0);
            if (points.GeometryCount > 0) return points.get_Geometry(0);
          }
        }
        return null;
      }
      finally
      {
        (routes as IDisposable)?.Dispose();
      }
    }

    static double? ToDouble(object value)
    {
      return value is DBNull ? (double?)null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    sealed class EventCursor : IFeatureCursor, IDisposable
    {
      readonly RouteEventSourceClass _source;
      readonly ICursor _rows;
      readonly IGeometry _filterGeometry;

      public EventCursor(RouteEventSourceClass source, ICursor rows, IGeometry filterGeometry)
      {
        _source = source;
        _rows = rows;
        _filterGeometry = filterGeometry;
      }

      public int FindField(string name) { return _source._fields.FindField(name); }

      public IFeature NextFeature()
      {
        IRow row;
        while ((row = _rows.NextRow()) != null)
        {
          IGeometry shape = _source.Locate(row);
          // Any spatial filter acts as an intersects test here, since its SpatialRel is never
          // read, unlike an ArcObjects feature class search, which applies the relation that the
          // filter names.
          if (_filterGeometry != null && (shape == null || ((IRelationalOperator)_filterGeometry).Disjoint(shape))) continue;
          var values = new object[_source._fields.FieldCount];
          for (int i = 0; i < values.Length - 1; i++) values[i] = row.get_Value(i);
          values[values.Length - 1] = (object)shape ?? DBNull.Value;
          return new EventFeature(_source, row, values);
        }
        return null;
      }

      public void Dispose() { (_rows as IDisposable)?.Dispose(); }
    }

    /// <summary>An event row with its located shape; it cannot be stored (edit the event table instead).</summary>
    sealed class EventFeature : IFeature
    {
      readonly RouteEventSourceClass _source;
      readonly IRow _row;
      readonly object[] _values;

      public EventFeature(RouteEventSourceClass source, IRow row, object[] values)
      {
        _source = source;
        _row = row;
        _values = values;
        Value = new IndexedProperty<object>(get_Value);
      }

      public IFields Fields { get { return _source._fields; } }
      public IndexedProperty<object> Value { get; }
      public object get_Value(int index) { return _values[index]; }
      public void set_Value(int index, object value) { _values[index] = value ?? DBNull.Value; }
      public bool HasOID { get { return _row.HasOID; } }
      public int OID { get { return _row.OID; } }
      public ITable Table { get { return _source.EventTable; } }
      public IGeometry Shape { get { return _values[_values.Length - 1] as IGeometry; } set { _values[_values.Length - 1] = value; } }
      public void Store() { throw new NotSupportedException("A route event source is read-only: edit its event table."); }
      public void Delete() { throw new NotSupportedException("A route event source is read-only: edit its event table."); }
    }
  }
}
