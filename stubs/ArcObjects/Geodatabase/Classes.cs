// Stand-in for ArcGIS (ArcObjects Geodatabase): the filter, field and geometry server classes that the LRS server extension and its core library create.
using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
  public partial class QueryFilterClass : IQueryFilter
  {
    public string WhereClause { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public string SubFields { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void AddField(string subField) { throw new NotImplementedException(); }
    public void set_OutputSpatialReference(string fieldName, ISpatialReference outputSpatialReference) { throw new NotImplementedException(); }
  }

  public partial class SpatialFilterClass : ISpatialFilter
  {
    public IGeometry Geometry { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public string GeometryField { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public esriSpatialRelEnum SpatialRel { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public esriSearchOrder SearchOrder { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public string WhereClause { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public string SubFields { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void AddField(string subField) { throw new NotImplementedException(); }
    public void set_OutputSpatialReference(string fieldName, ISpatialReference outputSpatialReference) { throw new NotImplementedException(); }
  }

  public partial class FieldClass : IFieldEdit
  {
    public string Name { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public string AliasName { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public esriFieldType Type { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public int Length { get { throw new NotImplementedException(); } }
    public bool IsNullable { get { throw new NotImplementedException(); } }
    public bool Editable { get { throw new NotImplementedException(); } }
    public object DefaultValue { get { throw new NotImplementedException(); } }
    public IDomain Domain { get { throw new NotImplementedException(); } }
    public IField Clone() { throw new NotImplementedException(); }
  }

  public partial class GeometryServerClass : IGeometryServer
  {
    public ISpatialReference FindSRByWKID(string authority, int wkid, int vcsWkid, bool xyHighPrecision, bool mzHighPrecision) { throw new NotImplementedException(); }
  }

}
