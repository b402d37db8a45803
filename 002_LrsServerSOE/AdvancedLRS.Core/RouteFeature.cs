using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;

namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// Queries of route features.
  /// </summary>
  public static class RouteFeature
  {
    /// <summary>
    /// A cursor on the route features (their route ID and shape) that intersect the geometry and exist at the
    /// view date (now when it is null; all features when the date fields are not given), limited by the where clause when one is given.
    /// </summary>
    public static IFeatureCursor GetFeatureCursor(IGeometry geometry, IFeatureClass routeFeatureClass, string fromDateFieldName,
      string toDateFieldName, string routeIdFieldName, string whereClause, DateTime? viewDate)
    {
      ISpatialFilter filter = new SpatialFilterClass
      {
        Geometry = geometry,
        GeometryField = routeFeatureClass.ShapeFieldName,
        SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects,
        WhereClause = whereClause ?? ""
      };
      if (!string.IsNullOrEmpty(routeIdFieldName))
        filter.SubFields = routeIdFieldName + "," + routeFeatureClass.ShapeFieldName;
      filter.AppendTemporalFilter(fromDateFieldName, toDateFieldName, viewDate, ((IDataset)routeFeatureClass).Workspace);
      return routeFeatureClass.Search(filter, true);
    }
  }
}
