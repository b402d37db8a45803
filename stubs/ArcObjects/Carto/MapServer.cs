// Stand-in for ArcGIS (ArcObjects Carto): a map server built from a service definition file over one workspace.
using System;
using System.Collections.Generic;
using System.IO;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;

namespace ESRI.ArcGIS.Carto
{
  /// <summary>
  /// A map server whose one map holds the layers and standalone tables of a service definition (JSON):
  /// <c>{"mapName": "Layers", "spatialReference": {"wkid": 3857}, "maxRecordCount": 1000,
  /// "layers": [{"id": 0, "name": "Routes", "description": "", "dataset": "LRSN_Route", "definitionExpression": ""}],
  /// "tables": [{"id": 20, "name": "Lookup", "description": "", "dataset": "SomeTable"}]}</c>.
  /// Each dataset is opened by name in the workspace: a feature class where the workspace has one, else a table.
  /// </summary>
  public partial class MapServerClass : IMapServer3, IMapServerDataAccess, IMapServerInit
  {
    readonly MapServerInfo _info;
    readonly Dictionary<int, object> _dataSources = new Dictionary<int, object>();

    public MapServerClass(string serviceDefinitionPath, IWorkspace workspace)
    {
      if (workspace == null) throw new ArgumentNullException("workspace");
      var definition = new JsonObject(File.ReadAllText(serviceDefinitionPath));
      var featureWorkspace = (IFeatureWorkspace)workspace;

      string mapName;
      DefaultMapName = definition.TryGetString("mapName", out mapName) && !string.IsNullOrEmpty(mapName) ? mapName : "Layers";
      long? maxRecordCount;
      MaxRecordCount = definition.TryGetAsLong("maxRecordCount", out maxRecordCount) && maxRecordCount.HasValue ? (int)maxRecordCount.Value : 1000;
      JsonObject srJson;
      ISpatialReference spatialReference = definition.TryGetJsonObject("spatialReference", out srJson) && srJson != null
        ? Conversion.ToSpatialReference(srJson.ToJson()) : null;

      var layers = new List<IMapLayerInfo>();
      foreach (JsonObject item in Items(definition, "layers"))
      {
        var layer = new MapLayerInfo(item);
        object dataSource = OpenLayerDataset(featureWorkspace, layer.DatasetName);
        layer.IsFeatureLayer = dataSource is IFeatureClass;
        layer.Fields = ((IClass)dataSource).Fields;
        Register(layer.ID, dataSource);
        layers.Add(layer);
      }

      var tables = new List<IStandaloneTableInfo>();
      foreach (JsonObject item in Items(definition, "tables"))
      {
        var table = new MapLayerInfo(item);
        ITable dataSource = featureWorkspace.OpenTable(table.DatasetName);
        table.Fields = dataSource.Fields;
        Register(table.ID, dataSource);
        tables.Add(table);
      }

      _info = new MapServerInfo
      {
        Name = DefaultMapName,
        MapLayerInfos = new MapLayerInfos(layers),
        StandaloneTableInfos = new StandaloneTableInfos(tables),
        DefaultMapDescription = new MapDescription { SpatialReference = spatialReference },
      };
    }

    static IEnumerable<JsonObject> Items(JsonObject definition, string name)
    {
      object[] items;
      if (!definition.TryGetArray(name, out items) || items == null) yield break;
      foreach (object item in items)
      {
        var json = item as JsonObject;
        if (json == null) throw new InvalidDataException("Each item of '" + name + "' in the service definition must be a JSON object.");
        yield return json;
      }
    }

    static object OpenLayerDataset(IFeatureWorkspace workspace, string datasetName)
    {
      IFeatureClass featureClass = null;
      try { featureClass = workspace.OpenFeatureClass(datasetName); }
      catch (Exception) { }
      if (featureClass != null) return featureClass;
      return workspace.OpenTable(datasetName);
    }

    void Register(int id, object dataSource)
    {
      if (_dataSources.ContainsKey(id)) throw new InvalidDataException("The service definition uses the id " + id + " twice.");
      _dataSources.Add(id, dataSource);
    }

    public string DefaultMapName { get; private set; }

    public int MaxRecordCount { get; private set; }

    public IMapServerInfo GetServerInfo(string mapName)
    {
      CheckMapName(mapName);
      return _info;
    }

    /// <summary>The feature class or table of the layer or standalone table with the given id.</summary>
    public object GetDataSource(string mapName, int layerID)
    {
      CheckMapName(mapName);
      object dataSource;
      if (!_dataSources.TryGetValue(layerID, out dataSource))
        throw new ArgumentException("The map '" + DefaultMapName + "' has no layer or table with id " + layerID + ".");
      return dataSource;
    }

    void CheckMapName(string mapName)
    {
      if (!string.IsNullOrEmpty(mapName) && !string.Equals(mapName, DefaultMapName, StringComparison.OrdinalIgnoreCase))
        throw new ArgumentException("The map server has no map named '" + mapName + "'.");
    }
  }

  /// <summary>The layers, standalone tables and default description of the map server's map.</summary>
  public partial class MapServerInfo : IMapServerInfo3
  {
    public string Name { get; internal set; }
    public IMapLayerInfos MapLayerInfos { get; internal set; }
    public IStandaloneTableInfos StandaloneTableInfos { get; internal set; }
    public IMapDescription DefaultMapDescription { get; internal set; }
  }

  public partial class MapDescription : IMapDescription
  {
    public ISpatialReference SpatialReference { get; internal set; }
  }

  /// <summary>A layer or standalone table of the service definition.</summary>
  public partial class MapLayerInfo : IMapLayerInfo, IStandaloneTableInfo, IMapTableInfo3
  {
    internal MapLayerInfo(JsonObject item)
    {
      long? id;
      if (!item.TryGetAsLong("id", out id) || !id.HasValue)
        throw new InvalidDataException("A layer or table of the service definition has no id.");
      ID = (int)id.Value;
      string text;
      Name = item.TryGetString("name", out text) && text != null ? text : "";
      Description = item.TryGetString("description", out text) && text != null ? text : "";
      DatasetName = item.TryGetString("dataset", out text) && !string.IsNullOrEmpty(text) ? text : Name;
      _definitionExpression = item.TryGetString("definitionExpression", out text) && text != null ? text : "";
    }

    public int ID { get; private set; }
    public string Name { get; private set; }
    public string Description { get; private set; }
    public bool IsFeatureLayer { get; internal set; }
    public IFields Fields { get; internal set; }
    public string DatasetName { get; private set; }
    readonly string _definitionExpression;

    public void DefinitionExpression(out string definitionExpression) { definitionExpression = _definitionExpression; }
  }

  public partial class MapLayerInfos : IMapLayerInfos
  {
    readonly IList<IMapLayerInfo> _items;

    internal MapLayerInfos(IList<IMapLayerInfo> items)
    {
      _items = items;
      Element = new IndexedProperty<IMapLayerInfo>(i => _items[i]);
    }

    public int Count { get { return _items.Count; } }
    public IndexedProperty<IMapLayerInfo> Element { get; private set; }
  }

  public partial class StandaloneTableInfos : IStandaloneTableInfos
  {
    readonly IList<IStandaloneTableInfo> _items;

    internal StandaloneTableInfos(IList<IStandaloneTableInfo> items)
    {
      _items = items;
      Element = new IndexedProperty<IStandaloneTableInfo>(i => _items[i]);
    }

    public int Count { get { return _items.Count; } }
    public IndexedProperty<IStandaloneTableInfo> Element { get; private set; }
  }
}
