// Stand-in for ArcGIS (ArcObjects Geodatabase): tables and feature classes over SQLite tables, with fields from the declared column types and the GDB_Catalog row.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using Microsoft.Data.Sqlite;

namespace ESRI.ArcGIS.Geodatabase
{
  /// <summary>The set of fields of a table.</summary>
  internal sealed class FieldsClass : IFields
  {
    readonly List<IField> _fields;

    public FieldsClass(List<IField> fields)
    {
      _fields = fields;
      Field = new IndexedProperty<IField>(get_Field);
    }

    public int FieldCount { get { return _fields.Count; } }
    public IndexedProperty<IField> Field { get; }
    public IField get_Field(int index) { return _fields[index]; }

    public int FindField(string name)
    {
      return _fields.FindIndex(f => string.Equals(f.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));
    }
  }

  /// <summary>A table of the workspace: one SQLite table whose INTEGER PRIMARY KEY column is the ObjectID.</summary>
  internal class SqliteTable : ITable, IDataset, IVersionedObject, ISubtypes
  {
    internal readonly SqliteWorkspace Ws;
    internal readonly string TableName;
    internal readonly FieldsClass FieldSet;
    internal readonly int OidIndex;
    internal readonly bool Versioned;
    internal readonly int ShapeIndex;

    internal SqliteTable(SqliteWorkspace workspace, string tableName, CatalogEntry entry)
    {
      Ws = workspace;
      TableName = tableName;
      Versioned = entry.IsVersioned;
      var fields = new List<IField>();
      using (var cmd = workspace.Command("PRAGMA table_info(" + Quote(tableName) + ")"))
      using (var reader = cmd.ExecuteReader())
        while (reader.Read())
        {
          string name = reader.GetString(1), type = reader.GetString(2).ToUpperInvariant();
          var field = new FieldClass { Name = name, AliasName = name, IsNullable = reader.GetInt64(3) == 0 };
          if (entry.ShapeType != null && string.Equals(name, entry.ShapeField, StringComparison.OrdinalIgnoreCase))
          {
            field.Type = esriFieldType.esriFieldTypeGeometry;
            field.GeometryDef = new GeometryDefClass { HasZ = entry.HasZ };
          }
          else if (reader.GetInt64(5) > 0 && type == "INTEGER")
          {
            field.Type = esriFieldType.esriFieldTypeOID;
            field.IsNullable = false;
            field.Editable = false;
            field.Length = 4;
          }
          else
          {
            field.Type = TypeOf(type, out int length);
            field.Length = length;
          }
          entry.ApplyFieldInfo(field, workspace);
          fields.Add(field);
        }
      FieldSet = new FieldsClass(fields);
      OidIndex = fields.FindIndex(f => f.Type == esriFieldType.esriFieldTypeOID);
      ShapeIndex = fields.FindIndex(f => f.Type == esriFieldType.esriFieldTypeGeometry);
    }

    /// <summary>The field type of a declared column type: INTEGER, REAL, DATETIME, else text.</summary>
    static esriFieldType TypeOf(string type, out int length)
    {
      switch (type)
      {
        case "INTEGER": length = 4; return esriFieldType.esriFieldTypeInteger;
        case "REAL": length = 8; return esriFieldType.esriFieldTypeDouble;
        case "DATETIME": length = 8; return esriFieldType.esriFieldTypeDate;
        // Every other declared type becomes a text field of length 255 in this stub, whatever
        // width the column has, whereas an ArcObjects field reports the length its schema defines.
        default: length = 255; return esriFieldType.esriFieldTypeString;
      }
    }

    internal static string Quote(string identifier) { return "\"" + identifier.Replace("\"", "\"\"") + "\""; }

    // IClass, ITable

    public IFields Fields { get { return FieldSet; } }
    public int FindField(string name) { return FieldSet.FindField(name); }
    public bool HasOID { get { return OidIndex >= 0; } }
    public string OIDFieldName { get { return FieldSet.get_Field(OidIndex).Name; } }

    public IRow CreateRow() { return NewRow(); }

    public IRowBuffer CreateRowBuffer() { return ShapeIndex >= 0 ? new SqliteFeatureBuffer(this) : new SqliteRowBuffer(this); }
    /// <summary>
    /// useBuffering is ignored: each InsertRow writes its row at once, whereas ArcObjects may hold
    /// buffered rows until Flush.
    /// </summary>
    public ICursor Insert(bool useBuffering) { return new SqliteCursor(this, null, true); }
    /// <summary>
    /// recycling is ignored here and in the feature class Search: every NextRow builds a new row
    /// object, whereas an ArcObjects recycling cursor reuses one row object for each fetch.
    /// </summary>
    ICursor ITable.Search(IQueryFilter queryFilter, bool recycling) { return new SqliteCursor(this, queryFilter, false); }

    public void DeleteSearchedRows(IQueryFilter queryFilter)
    {
      var oids = new List<long>();
      using (var cursor = new SqliteCursor(this, queryFilter, false))
      {
        IRow row;
        while ((row = cursor.NextRow()) != null) oids.Add(row.OID);
      }
      foreach (long oid in oids) DeleteOid(oid);
    }

    internal static string WhereSql(IQueryFilter filter)
    {
      string where = filter?.WhereClause;
      return string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where;
    }

    internal SqliteRow NewRow() { return ShapeIndex >= 0 ? new SqliteFeature(this) : new SqliteRow(this); }

    // IDataset, IVersionedObject, ISubtypes

    public string Name { get { return TableName; } }
    public IWorkspace Workspace { get { return Ws; } }
    public bool IsRegisteredAsVersioned { get { return Versioned; } }
    public IVersion Version { get { return Ws; } }
    public bool HasSubtype { get { return SubtypeRows.Count > 0; } }
    public int DefaultSubtypeCode { get { return SubtypeRows.Where(s => s.IsDefault).Select(s => s.Code).FirstOrDefault(); } }
    public string SubtypeFieldName { get { return SubtypeRows.Count == 0 ? "" : SubtypeRows[0].FieldName; } }
    public IEnumSubtype Subtypes { get { return new EnumSubtype(SubtypeRows); } }
    /// <summary>The subtype code for the subtype field; the stand-in's fields have no other default values.</summary>
    public object get_DefaultValue(int subtypeCode, string fieldName)
    {
      return string.Equals(fieldName, SubtypeFieldName, StringComparison.OrdinalIgnoreCase) ? subtypeCode : DBNull.Value;
    }
    /// <summary>
    /// subtypeCode is ignored in this stub: every subtype gets the domain of the field itself,
    /// whereas ArcObjects gives the domain assigned to that subtype.
    /// </summary>
    public IDomain get_Domain(int subtypeCode, string fieldName) { return FieldSet.get_Field(FindField(fieldName)).Domain; }

    /// <summary>The table's rows of GDB_Subtypes (TableName, FieldName, Code, Name, IsDefault).</summary>
    List<(string FieldName, int Code, string Name, bool IsDefault)> SubtypeRows
    {
      get
      {
        if (_subtypes != null) return _subtypes;
        _subtypes = new List<(string, int, string, bool)>();
        using (var cmd = Ws.Command("SELECT FieldName, Code, Name, IsDefault FROM GDB_Subtypes WHERE TableName = @p0 COLLATE NOCASE ORDER BY Code", TableName))
        using (var reader = cmd.ExecuteReader())
          while (reader.Read())
            _subtypes.Add((reader.GetString(0), reader.GetInt32(1), reader.GetString(2), reader.GetInt64(3) != 0));
        return _subtypes;
      }
    }
    List<(string FieldName, int Code, string Name, bool IsDefault)> _subtypes;

    sealed class EnumSubtype : IEnumSubtype
    {
      readonly List<(string FieldName, int Code, string Name, bool IsDefault)> _rows;
      int _next;
      public EnumSubtype(List<(string FieldName, int Code, string Name, bool IsDefault)> rows) { _rows = rows; }
      public string Next(out int subtypeCode)
      {
        subtypeCode = _next < _rows.Count ? _rows[_next].Code : 0;
        return _next < _rows.Count ? _rows[_next++].Name : null;
      }
    }

    // Writing

    internal long InsertValues(Func<int, object> valueAt)
    {
      var names = new List<string>();
      var values = new List<object>();
      for (int i = 0; i < FieldSet.FieldCount; i++)
      {
        IField field = FieldSet.get_Field(i);
        object value = valueAt(i);
        if (i == OidIndex || value is DBNull) continue;
        names.Add(Quote(field.Name));
        values.Add(ToStorage(field, value));
      }
      long oid = -1;
      if (Versioned)
      {
        long localMax = Convert.ToInt64(Ws.Scalar("SELECT IFNULL(MAX(" + Quote(OIDFieldName) + "), 0) FROM " + Quote(TableName)));
        oid = Ws.Root.AllocateOid(TableName, OIDFieldName, localMax);
        names.Add(Quote(OIDFieldName));
        values.Add(oid);
      }
      Ws.Execute("INSERT INTO " + Quote(TableName) + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")",
        values.ToArray());
      if (oid < 0) oid = Convert.ToInt64(Ws.Scalar("SELECT last_insert_rowid()"));
      LogEdit(oid);
      return oid;
    }

    internal void UpdateValues(long oid, IEnumerable<int> indexes, Func<int, object> valueAt)
    {
      var sets = new List<string>();
      var values = new List<object>();
      foreach (int i in indexes)
      {
        IField field = FieldSet.get_Field(i);
        sets.Add(Quote(field.Name) + " = @p" + values.Count);
        values.Add(ToStorage(field, valueAt(i)));
      }
      values.Add(oid);
      Ws.Execute("UPDATE " + Quote(TableName) + " SET " + string.Join(", ", sets) + " WHERE " + Quote(OIDFieldName) + " = @p" + (values.Count - 1), values.ToArray());
      LogEdit(oid);
    }

    internal void DeleteOid(long oid)
    {
      Ws.Execute("DELETE FROM " + Quote(TableName) + " WHERE " + Quote(OIDFieldName) + " = @p0", oid);
      LogEdit(oid);
    }

    void LogEdit(long oid)
    {
      if (Versioned) Ws.LogEdit(TableName, oid, true);
    }

    // Values between .NET and SQLite

    internal object ToStorage(IField field, object value)
    {
      if (value is DBNull) return DBNull.Value;
      switch (field.Type)
      {
        case esriFieldType.esriFieldTypeGeometry:
          return Conversion.ToJsonObject(StoredShape((IGeometry)value), true).ToJson();
        case esriFieldType.esriFieldTypeDate:
          return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeOID:
        case esriFieldType.esriFieldTypeInteger:
          return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeDouble:
          return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        default:
          return Convert.ToString(value, CultureInfo.InvariantCulture);
      }
    }

    internal static object FromStorage(esriFieldType type, object value)
    {
      if (value is DBNull) return DBNull.Value;
      switch (type)
      {
        case esriFieldType.esriFieldTypeOID:
        case esriFieldType.esriFieldTypeInteger: return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeDouble: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeDate: return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        default: return Convert.ToString(value, CultureInfo.InvariantCulture);
      }
    }

    internal virtual object ReadValue(int index, object stored) { return FromStorage(FieldSet.get_Field(index).Type, stored); }

    internal virtual IGeometry StoredShape(IGeometry shape) { return shape; }
  }

  /// <summary>A feature class: a table whose geometry column holds ESRI JSON text.</summary>
  internal sealed class SqliteFeatureClass : SqliteTable, IFeatureClass, IGeoDataset
  {
    readonly CatalogEntry _entry;

    internal SqliteFeatureClass(SqliteWorkspace workspace, string tableName, CatalogEntry entry) : base(workspace, tableName, entry)
    {
      _entry = entry;
    }

    public esriGeometryType ShapeType { get { return _entry.GeometryType; } }
    public string ShapeFieldName { get { return FieldSet.get_Field(ShapeIndex).Name; } }
    public ISpatialReference SpatialReference { get { return _entry.SpatialReference; } }
    public IFeatureCursor Search(IQueryFilter filter, bool recycling) { return new SqliteCursor(this, filter, false); }

    /// <summary>As a geodatabase stores a shape: without the M and Z values that the feature class lacks.</summary>
    internal override IGeometry StoredShape(IGeometry shape)
    {
      var geometry = (GeometryBase)shape;
      bool dropM = !_entry.HasM && geometry.MAware, dropZ = !_entry.HasZ && geometry.ZAware;
      if (!dropM && !dropZ) return shape;
      var copy = (GeometryBase)geometry.Clone();
      if (dropM) copy.MAware = false;
      if (dropZ) copy.ZAware = false;
      return copy;
    }

    internal override object ReadValue(int index, object stored)
    {
      if (index != ShapeIndex) return base.ReadValue(index, stored);
      if (stored is DBNull) return DBNull.Value;
      var geometry = (GeometryBase)Conversion.ToGeometry(new JsonObject((string)stored), _entry.GeometryType);
      if (_entry.HasM) geometry.MAware = true;
      if (_entry.HasZ) geometry.ZAware = true;
      if (geometry.SpatialReference == null) geometry.SpatialReference = _entry.SpatialReference;
      return geometry;
    }
  }

  /// <summary>A row of GDB_Catalog: what SQLite cannot hold about a table or feature class.</summary>
  internal sealed class CatalogEntry
  {
    public string TableName, ShapeType, ShapeField, FieldInfo;
    public bool HasM, HasZ, IsVersioned;
    public int Wkid;
    public double XYTolerance, MTolerance, XYResolution, MResolution;
    ISpatialReference _spatialReference;

    public esriGeometryType GeometryType { get { return Enum.Parse<esriGeometryType>(ShapeType); } }

    /// <summary>The spatial reference of a feature class: its well-known id with the catalog's tolerances and resolutions.</summary>
    public ISpatialReference SpatialReference
    {
      get
      {
        if (_spatialReference == null)
        {
          var sr = (SpatialReferenceBase)new SpatialReferenceEnvironmentClass().CreateSpatialReference(Wkid);
          sr.XYTolerance = XYTolerance;
          sr.MTolerance = MTolerance;
          sr.XYResolution = XYResolution;
          sr.MResolution = MResolution;
          _spatialReference = sr;
        }
        return _spatialReference;
      }
    }

    internal static CatalogEntry Read(SqliteDataReader r)
    {
      string S(string name) { int i = r.GetOrdinal(name); return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }
      double D(string name) { string s = S(name); return s == null ? double.NaN : double.Parse(s, CultureInfo.InvariantCulture); }
      bool B(string name) { return S(name) == "1"; }
      return new CatalogEntry
      {
        TableName = S("TableName"), ShapeType = S("ShapeType"), ShapeField = S("ShapeField"), FieldInfo = S("FieldInfo"),
        HasM = B("HasM"), HasZ = B("HasZ"), IsVersioned = B("IsVersioned"), Wkid = int.TryParse(S("Wkid"), out int wkid) ? wkid : 0,
        XYTolerance = D("XYTolerance"), MTolerance = D("MTolerance"), XYResolution = D("XYResolution"), MResolution = D("MResolution"),
      };
    }

    /// <summary>The domain that the catalog's field information (<c>{"Field": {"domain": "Name"}}</c>) gives the field.</summary>
    internal void ApplyFieldInfo(FieldClass field, SqliteWorkspace workspace)
    {
      if (FieldInfo == null) return;
      using var doc = JsonDocument.Parse(FieldInfo);
      foreach (var property in doc.RootElement.EnumerateObject())
        if (string.Equals(property.Name, field.Name, StringComparison.OrdinalIgnoreCase))
          field.Domain = workspace.FindDomain(property.Value.GetProperty("domain").GetString());
    }
  }

  /// <summary>A coded value domain from GDB_Domains.</summary>
  internal sealed class CodedValueDomainClass : ICodedValueDomain
  {
    readonly string _name;
    readonly List<(string name, object code)> _values;

    public CodedValueDomainClass(string name, esriFieldType fieldType, List<(string name, object code)> values)
    {
      _name = name;
      FieldType = fieldType;
      _values = values;
      Name = new IndexedProperty<string>(i => _values[i].name);
      Value = new IndexedProperty<object>(i => _values[i].code);
    }

    string IDomain.Name { get { return _name; } }
    public esriFieldType FieldType { get; }
    public int CodeCount { get { return _values.Count; } }
    public IndexedProperty<string> Name { get; }
    public IndexedProperty<object> Value { get; }
  }
}
