// Stand-in for ArcGIS (ArcObjects Geodatabase): members that the LRS core library calls beyond the declarations of the other files.
namespace ESRI.ArcGIS.Geodatabase
{
  public partial interface IField
  {
    /// <summary>The geometry definition of a geometry field; null for other fields.</summary>
    IGeometryDef GeometryDef { get; }
  }

  public partial interface IGeometryDef
  {
    bool HasZ { get; }
  }

  /// <summary>Extra SQL of a query filter: the prefix clause (e.g. "DISTINCT") goes before the sub-fields.</summary>
  public partial interface IQueryFilterDefinition
  {
    string PrefixClause { get; set; }
  }
}
