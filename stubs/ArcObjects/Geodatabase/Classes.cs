// Stand-in for ArcGIS (ArcObjects Geodatabase): the filter, field and geometry server classes that the LRS server extension and its core library create.
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
  /// <summary>A where clause (passed to SQLite as written), the fields to fetch and an optional prefix clause such as DISTINCT.</summary>
  public partial class QueryFilterClass : IQueryFilter, IQueryFilterDefinition
  {
    public string WhereClause { get; set; } = "";
    public string SubFields { get; set; } = "*";
    public string PrefixClause { get; set; } = "";
    internal Dictionary<string, ISpatialReference> OutputSpatialReferences { get; } = new Dictionary<string, ISpatialReference>(StringComparer.OrdinalIgnoreCase);

    public void AddField(string subField) { SubFields = SubFields == "*" ? subField : SubFields + "," + subField; }
    public void set_OutputSpatialReference(string fieldName, ISpatialReference outputSpatialReference) { OutputSpatialReferences[fieldName] = outputSpatialReference; }
  }

  /// <summary>A query filter with a geometry: rows are tested against it in memory with the geometry's relational operators.</summary>
  public partial class SpatialFilterClass : QueryFilterClass, ISpatialFilter
  {
    public IGeometry Geometry { get; set; }
    public string GeometryField { get; set; }
    public esriSpatialRelEnum SpatialRel { get; set; }
    public esriSearchOrder SearchOrder { get; set; }
  }

  /// <summary>A field of a table: its name, alias, type and the properties the catalog gives it.</summary>
  public partial class FieldClass : IFieldEdit
  {
    public string Name { get; set; }
    public string AliasName { get; set; }
    public esriFieldType Type { get; set; }
    public int Length { get; internal set; }
    public bool IsNullable { get; internal set; } = true;
    public bool Editable { get; internal set; } = true;
    public object DefaultValue { get { return DBNull.Value; } }
    public IDomain Domain { get; internal set; }
    public IGeometryDef GeometryDef { get; internal set; }

    public IField Clone() { return (IField)MemberwiseClone(); }
  }

  /// <summary>The geometry definition of a geometry field.</summary>
  internal sealed class GeometryDefClass : IGeometryDef
  {
    public bool HasZ { get; internal set; }
  }

  /// <summary>Finds spatial references by well-known id.</summary>
  public partial class GeometryServerClass : IGeometryServer
  {
    public ISpatialReference FindSRByWKID(string authority, int wkid, int vcsWkid, bool xyHighPrecision, bool mzHighPrecision)
    {
      return new SpatialReferenceEnvironmentClass().CreateSpatialReference(wkid);
    }
  }
}
