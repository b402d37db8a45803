// Stand-in for ArcGIS: namespaces that 001_Geoprocessing sources import with using directives and take nothing from.
namespace ESRI.ArcGIS.DataSourcesRaster { internal static class NamespaceAnchor { } }
namespace ESRI.ArcGIS.DataSourcesFile { internal static class NamespaceAnchor { } }
namespace ESRI.ArcGIS.DataSourcesNetCDF { internal static class NamespaceAnchor { } }
namespace ESRI.ArcGIS.Display { internal static class NamespaceAnchor { } }
namespace ESRI.ArcGIS.GISClient { internal static class NamespaceAnchor { } }
namespace ESRI.ArcGIS.GeoAnalyst { internal static class NamespaceAnchor { } }
