// Stand-in for ArcGIS (ArcObjects Carto): a map server built from a service definition file over one workspace.
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
  /// Each dataset is opened by name in the workspace (a feature class where the catalog gives it a shape type).
  /// </summary>
  public partial class MapServerClass : IMapServer3, IMapServerDataAccess, IMapServerInit
  {
    readonly MapServerInfo _info;
    readonly Dictionary<int, object> _dataSources = new Dictionary<int, object>();

    public MapServerClass(string serviceDefinitionPath, IWorkspace workspace)
    {
      var definition = new JsonObject(File.ReadAllText(serviceDefinitionPath));
      var featureWorkspace = (IFeatureWorkspace)workspace;

      definition.TryGetString("mapName", out string mapName);
      DefaultMapName = mapName;
      definition.TryGetAsLong("maxRecordCount", out long? maxRecordCount);
      MaxRecordCount = (int)maxRecordCount.Value;
      definition.TryGetJsonObject("spatialReference", out JsonObject srJson);

      MapLayerInfo Open(object item)
      {
        var info = new MapLayerInfo((JsonObject)item);
        ITable dataSource = featureWorkspace.OpenTable(info.DatasetName);
        info.IsFeatureLayer = dataSource is IFeatureClass;
        info.Fields = dataSource.Fields;
        _dataSources.Add(info.ID, dataSource);
        return info;
      }
      definition.TryGetArray("layers", out object[] layers);
      definition.TryGetArray("tables", out object[] tables);
      _info = new MapServerInfo
      {
        MapLayerInfos = new MapLayerInfos(layers.Select(item => (IMapLayerInfo)Open(item)).ToList()),
        StandaloneTableInfos = new StandaloneTableInfos(tables.Select(item => (IStandaloneTableInfo)Open(item)).ToList()),
        DefaultMapDescription = new MapDescription { SpatialReference = Conversion.ToSpatialReference(srJson.ToJson()) },
      };
    }

    public string DefaultMapName { get; private set; }

    public int MaxRecordCount { get; private set; }

    public IMapServerInfo GetServerInfo(string mapName) { return _info; }

    /// <summary>The feature class or table of the layer or standalone table with the given id.</summary>
    public object GetDataSource(string mapName, int layerID) { return _dataSources[layerID]; }
  }

  /// <summary>The layers, standalone tables and default description of the map server's map.</summary>
  public partial class MapServerInfo : IMapServerInfo3
  {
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
    readonly string _definitionExpression;

    internal MapLayerInfo(JsonObject item)
    {
      item.TryGetAsLong("id", out long? id);
      ID = (int)id.Value;
      item.TryGetString("name", out string text);
      Name = text;
      item.TryGetString("description", out text);
      Description = text;
      item.TryGetString("dataset", out text);
      DatasetName = text;
      item.TryGetString("definitionExpression", out _definitionExpression);
    }

    public int ID { get; private set; }
    public string Name { get; private set; }
    public string Description { get; private set; }
    public bool IsFeatureLayer { get; internal set; }
    public IFields Fields { get; internal set; }
    public string DatasetName { get; private set; }

    public void DefinitionExpression(out string definitionExpression) { definitionExpression = _definitionExpression; }
  }

  /// <summary>The items of a list of layers or standalone tables, by index.</summary>
  public class MapInfoList<T>
  {
    readonly IList<T> _items;

    internal MapInfoList(IList<T> items)
    {
      _items = items;
      Element = new IndexedProperty<T>(i => _items[i]);
    }

    public int Count { get { return _items.Count; } }
    public IndexedProperty<T> Element { get; private set; }
  }

  public partial class MapLayerInfos : MapInfoList<IMapLayerInfo>, IMapLayerInfos
  {
    internal MapLayerInfos(IList<IMapLayerInfo> items) : base(items) { }
  }

  public partial class StandaloneTableInfos : MapInfoList<IStandaloneTableInfo>, IStandaloneTableInfos
  {
    internal StandaloneTableInfos(IList<IStandaloneTableInfo> items) : base(items) { }
  }
}
