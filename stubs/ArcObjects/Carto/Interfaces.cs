// Stand-in for ArcGIS (ArcObjects Carto): the map server interfaces that the LRS server extension reads its layers and tables from.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
  public partial interface IMapServer3
  {
    string DefaultMapName { get; }
    IMapServerInfo GetServerInfo(string mapName);
  }

  public partial interface IMapServerDataAccess
  {
    object GetDataSource(string mapName, int layerID);
  }

  public partial interface IMapServerInit
  {
    int MaxRecordCount { get; }
  }

  public partial interface IMapServerInfo
  {
    IMapLayerInfos MapLayerInfos { get; }
    IMapDescription DefaultMapDescription { get; }
  }

  public partial interface IMapServerInfo3 : IMapServerInfo
  {
    IStandaloneTableInfos StandaloneTableInfos { get; }
  }

  public partial interface IMapDescription
  {
    ISpatialReference SpatialReference { get; }
  }

  public partial interface IMapLayerInfos
  {
    int Count { get; }
    IndexedProperty<IMapLayerInfo> Element { get; }
  }

  public partial interface IMapLayerInfo
  {
    int ID { get; }
    string Name { get; }
    string Description { get; }
    bool IsFeatureLayer { get; }
    IFields Fields { get; }
  }

  public partial interface IStandaloneTableInfos
  {
    int Count { get; }
    IndexedProperty<IStandaloneTableInfo> Element { get; }
  }

  public partial interface IStandaloneTableInfo
  {
    int ID { get; }
    string Name { get; }
    string Description { get; }
    IFields Fields { get; }
  }

  public partial interface IMapTableInfo3
  {
    void DefinitionExpression(out string definitionExpression);
  }
}
