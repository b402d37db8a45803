// Stand-in for ArcGIS (ArcObjects Geodatabase): the filter, field and geometry server classes that the LRS server extension and its core library create.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
  /// <summary>A where clause (passed to SQLite as written), the fields to fetch and an optional prefix clause such as DISTINCT.</summary>
  public partial class QueryFilterClass : IQueryFilter, IQueryFilterDefinition
  {
    string _subFields = "*";

    public string WhereClause { get; set; } = "";
    public string SubFields { get { return _subFields; } set { _subFields = string.IsNullOrWhiteSpace(value) ? "*" : value; } }
    public string PrefixClause { get; set; } = "";
    internal Dictionary<string, ISpatialReference> OutputSpatialReferences { get; } = new Dictionary<string, ISpatialReference>(StringComparer.OrdinalIgnoreCase);

    public void AddField(string subField) { _subFields = QueryFilterFields.Add(_subFields, subField); }
    public void set_OutputSpatialReference(string fieldName, ISpatialReference outputSpatialReference) { OutputSpatialReferences[fieldName ?? ""] = outputSpatialReference; }
  }

  /// <summary>A query filter with a geometry: rows are tested against it in memory with the geometry's relational operators.</summary>
  public partial class SpatialFilterClass : QueryFilterClass, ISpatialFilter
  {
    public IGeometry Geometry { get; set; }
    public string GeometryField { get; set; }
    public esriSpatialRelEnum SpatialRel { get; set; } = esriSpatialRelEnum.esriSpatialRelIntersects;
    public esriSearchOrder SearchOrder { get; set; }
  }

  internal static class QueryFilterFields
  {
    internal static string Add(string subFields, string field)
    {
      if (string.IsNullOrWhiteSpace(field)) return subFields;
      if (string.IsNullOrWhiteSpace(subFields) || subFields.Trim() == "*") return field.Trim();
      var names = subFields.Split(',').Select(s => s.Trim()).ToList();
      if (names.Any(n => string.Equals(n, field.Trim(), StringComparison.OrdinalIgnoreCase))) return subFields;
      return subFields + "," + field.Trim();
    }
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
    public object DefaultValue { get; internal set; } = DBNull.Value;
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
