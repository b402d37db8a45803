// Stand-in for ArcGIS (ArcObjects Geodatabase): tables and feature classes over SQLite tables, with fields from the declared column types and the GDB_Catalog row.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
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
      if (string.IsNullOrEmpty(name)) return -1;
      name = name.Trim().Trim('"', '[', ']');
      int index = _fields.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
      if (index < 0 && name.Contains('.')) return FindField(name.Substring(name.LastIndexOf('.') + 1));
      return index;
    }
  }

  /// <summary>A table of the workspace: one SQLite table whose INTEGER PRIMARY KEY column is the ObjectID.</summary>
  internal class SqliteTable : ITable, IObjectClass, IDataset, IVersionedObject, ISubtypes
  {
    internal readonly SqliteWorkspace Ws;
    internal readonly string TableName;
    internal readonly FieldsClass FieldSet;
    internal readonly int OidIndex = -1;
    internal readonly bool Versioned;
    internal int ShapeIndex = -1;

    internal SqliteTable(SqliteWorkspace workspace, string tableName, CatalogEntry entry)
    {
      Ws = workspace;
      TableName = tableName;
      Versioned = entry != null && entry.IsVersioned;
      var fields = new List<IField>();
      using (var cmd = workspace.Command("PRAGMA table_info(" + Quote(tableName) + ")"))
      using (var reader = cmd.ExecuteReader())
      {
        var columns = new List<(string name, string type, bool notNull, object dflt, int pk)>();
        while (reader.Read())
          columns.Add((reader.GetString(1), reader.IsDBNull(2) ? "" : reader.GetString(2), reader.GetInt64(3) != 0,
            reader.IsDBNull(4) ? null : reader.GetValue(4), (int)reader.GetInt64(5)));
        bool singleKey = columns.Count(c => c.pk > 0) == 1;
        foreach (var c in columns)
        {
          var field = new FieldClass { Name = c.name, AliasName = c.name, IsNullable = !c.notNull };
          string type = c.type.Trim().ToUpperInvariant();
          int length = 0;
          bool isShape = entry != null && entry.ShapeType != null && string.Equals(c.name, entry.ShapeField, StringComparison.OrdinalIgnoreCase);
          if (isShape)
          {
            field.Type = esriFieldType.esriFieldTypeGeometry;
            field.GeometryDef = new GeometryDefClass { HasZ = entry.HasZ };
          }
          else if (singleKey && c.pk > 0 && type == "INTEGER")
          {
            field.Type = esriFieldType.esriFieldTypeOID;
            field.IsNullable = false;
            field.Editable = false;
            length = 4;
          }
          else field.Type = TypeOf(type, out length);
          field.Length = length;
          if (c.dflt != null) field.DefaultValue = ParseDefault(field.Type, c.dflt.ToString());
          entry?.ApplyFieldInfo(field, workspace);
          fields.Add(field);
        }
      }
      FieldSet = new FieldsClass(fields);
      OidIndex = fields.FindIndex(f => f.Type == esriFieldType.esriFieldTypeOID);
      ShapeIndex = fields.FindIndex(f => f.Type == esriFieldType.esriFieldTypeGeometry);
    }

    static esriFieldType TypeOf(string type, out int length)
    {
      length = 0;
      string baseType = type.Contains('(') ? type.Substring(0, type.IndexOf('(')).Trim() : type;
      switch (baseType)
      {
        case "INTEGER": case "INT": case "LONG": case "BIGINT": length = 4; return esriFieldType.esriFieldTypeInteger;
        case "SMALLINT": length = 2; return esriFieldType.esriFieldTypeSmallInteger;
        case "REAL": case "DOUBLE": case "FLOAT": case "NUMERIC": case "DECIMAL": length = 8; return esriFieldType.esriFieldTypeDouble;
        case "DATETIME": case "DATE": length = 8; return esriFieldType.esriFieldTypeDate;
        case "GUID": length = 38; return esriFieldType.esriFieldTypeGUID;
        case "GLOBALID": length = 38; return esriFieldType.esriFieldTypeGlobalID;
        case "BLOB": return esriFieldType.esriFieldTypeBlob;
        default:
          length = 255;
          int open = type.IndexOf('('), close = type.IndexOf(')');
          if (open > 0 && close > open && int.TryParse(type.Substring(open + 1, close - open - 1).Trim(), out int n)) length = n;
          return esriFieldType.esriFieldTypeString;
      }
    }

    static object ParseDefault(esriFieldType type, string literal)
    {
      literal = literal.Trim();
      if (literal.Length >= 2 && literal[0] == '\'' && literal[literal.Length - 1] == '\'')
        literal = literal.Substring(1, literal.Length - 2).Replace("''", "'");
      if (string.Equals(literal, "NULL", StringComparison.OrdinalIgnoreCase)) return DBNull.Value;
      try { return FromStorage(type, literal); } catch (FormatException) { return DBNull.Value; }
    }

    internal static string Quote(string identifier) { return "\"" + identifier.Replace("\"", "\"\"") + "\""; }

    // IClass, ITable

    public IFields Fields { get { return FieldSet; } }
    public int FindField(string name) { return FieldSet.FindField(name); }
    public bool HasOID { get { return OidIndex >= 0; } }
    public string OIDFieldName { get { return OidIndex >= 0 ? FieldSet.get_Field(OidIndex).Name : ""; } }

    public IRow CreateRow() { return NewRow(null); }

    public IRow GetRow(int oid)
    {
      if (OidIndex < 0) throw new COMException("The table '" + TableName + "' has no ObjectID.");
      using (var cursor = new SqliteCursor(this, new QueryFilterClass { WhereClause = Quote(OIDFieldName) + " = " + oid }, false))
      {
        return cursor.NextRow() ?? throw new COMException("There is no row with ObjectID " + oid + " in '" + TableName + "'.", unchecked((int)0x80040952));
      }
    }

    public IRowBuffer CreateRowBuffer() { return ShapeIndex >= 0 ? new SqliteFeatureBuffer(this) : new SqliteRowBuffer(this); }
    public ICursor Insert(bool useBuffering) { return new SqliteCursor(this, null, true); }
    ICursor ITable.Search(IQueryFilter queryFilter, bool recycling) { return new SqliteCursor(this, queryFilter, false); }
    public ICursor Update(IQueryFilter queryFilter, bool recycling) { return new SqliteCursor(this, queryFilter, false); }

    public int RowCount(IQueryFilter queryFilter)
    {
      if (queryFilter is ISpatialFilter spatial && spatial.Geometry != null)
      {
        int count = 0;
        using (var cursor = new SqliteCursor(this, queryFilter, false)) while (cursor.NextRow() != null) count++;
        return count;
      }
      using (var cmd = Ws.Command("SELECT COUNT(*) FROM " + Quote(TableName) + WhereSql(queryFilter)))
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void DeleteSearchedRows(IQueryFilter queryFilter)
    {
      var oids = new List<long>();
      if (OidIndex >= 0)
      {
        using (var cursor = new SqliteCursor(this, queryFilter, false))
        {
          IRow row;
          while ((row = cursor.NextRow()) != null) oids.Add(row.OID);
        }
        foreach (long oid in oids) DeleteOid(oid);
      }
      else Ws.Execute("DELETE FROM " + Quote(TableName) + WhereSql(queryFilter));
    }

    internal static string WhereSql(IQueryFilter filter)
    {
      string where = filter?.WhereClause;
      return string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where;
    }

    internal SqliteRow NewRow(object[] values)
    {
      var row = ShapeIndex >= 0 ? new SqliteFeature(this) : new SqliteRow(this);
      if (values != null) Array.Copy(values, row.Values, values.Length);
      return row;
    }

    // IDataset, IVersionedObject, ISubtypes

    public string Name { get { return TableName; } }
    public IWorkspace Workspace { get { return Ws; } }
    public bool IsRegisteredAsVersioned { get { return Versioned; } }
    public IVersion Version { get { return Ws; } }
    public bool HasSubtype { get { return SubtypeRows.Count > 0; } }
    public int DefaultSubtypeCode { get { return SubtypeRows.Where(s => s.IsDefault).Select(s => s.Code).FirstOrDefault(); } }
    public string SubtypeFieldName { get { return SubtypeRows.Count == 0 ? "" : SubtypeRows[0].FieldName; } }
    public IEnumSubtype Subtypes { get { return new EnumSubtype(SubtypeRows); } }
    public object get_DefaultValue(int subtypeCode, string fieldName)
    {
      int i = FindField(fieldName);
      if (i >= 0 && HasSubtype && i == FindField(SubtypeFieldName)) return subtypeCode;
      return i < 0 ? DBNull.Value : FieldSet.get_Field(i).DefaultValue;
    }
    public IDomain get_Domain(int subtypeCode, string fieldName) { int i = FindField(fieldName); return i < 0 ? null : FieldSet.get_Field(i).Domain; }

    /// <summary>The table's rows of GDB_Subtypes (TableName, FieldName, Code, Name, IsDefault), when the workspace has that table.</summary>
    List<(string FieldName, int Code, string Name, bool IsDefault)> SubtypeRows
    {
      get
      {
        if (_subtypes != null) return _subtypes;
        _subtypes = new List<(string, int, string, bool)>();
        if (Ws.ResolveTableName("GDB_Subtypes") == null) return _subtypes;
        using (var cmd = Ws.Command("SELECT FieldName, Code, Name, IsDefault FROM GDB_Subtypes WHERE TableName = @p0 COLLATE NOCASE ORDER BY Code", TableName))
        using (var reader = cmd.ExecuteReader())
          while (reader.Read())
            _subtypes.Add((reader.GetString(0), reader.GetInt32(1), reader.GetString(2), !reader.IsDBNull(3) && reader.GetInt64(3) != 0));
        return _subtypes;
      }
    }
    List<(string FieldName, int Code, string Name, bool IsDefault)> _subtypes;

    sealed class EnumSubtype : IEnumSubtype
    {
      readonly List<(string FieldName, int Code, string Name, bool IsDefault)> _rows;
      int _next;
      public EnumSubtype(List<(string FieldName, int Code, string Name, bool IsDefault)> rows) { _rows = rows; }
      public void Reset() { _next = 0; }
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
        if (i == OidIndex || value == null || value is DBNull) continue;
        names.Add(Quote(field.Name));
        values.Add(ToStorage(field, value));
      }
      long oid = -1;
      if (Versioned && OidIndex >= 0)
      {
        long localMax = Convert.ToInt64(Ws.Scalar("SELECT IFNULL(MAX(" + Quote(OIDFieldName) + "), 0) FROM " + Quote(TableName)));
        oid = Ws.Root.AllocateOid(TableName, OIDFieldName, localMax);
        names.Add(Quote(OIDFieldName));
        values.Add(oid);
      }
      string sql = names.Count == 0
        ? "INSERT INTO " + Quote(TableName) + " DEFAULT VALUES"
        : "INSERT INTO " + Quote(TableName) + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", values.Select((v, i) => "@p" + i)) + ")";
      Ws.Execute(sql, values.ToArray());
      if (oid < 0) oid = Convert.ToInt64(Ws.Scalar("SELECT last_insert_rowid()"));
      LogEdit(oid);
      return oid;
    }

    internal void UpdateValues(long oid, IEnumerable<int> indexes, Func<int, object> valueAt)
    {
      var sets = new List<string>();
      var values = new List<object>();
      foreach (int i in indexes.Distinct())
      {
        if (i == OidIndex) continue;
        IField field = FieldSet.get_Field(i);
        sets.Add(Quote(field.Name) + " = @p" + values.Count);
        values.Add(ToStorage(field, valueAt(i)));
      }
      if (sets.Count == 0) return;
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
      if (Versioned && OidIndex >= 0) Ws.LogEdit(TableName, oid, true);
    }

    // Values between .NET and SQLite

    internal object ToStorage(IField field, object value)
    {
      if (value == null || value is DBNull) return DBNull.Value;
      switch (field.Type)
      {
        case esriFieldType.esriFieldTypeGeometry:
          return value is IGeometry geometry ? Conversion.ToJsonObject(StoredShape(geometry), true).ToJson() : value.ToString();
        case esriFieldType.esriFieldTypeDate:
          if (value is string text) value = DateTime.Parse(text, CultureInfo.InvariantCulture);
          return Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeOID:
        case esriFieldType.esriFieldTypeInteger:
        case esriFieldType.esriFieldTypeSmallInteger:
          return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeDouble:
        case esriFieldType.esriFieldTypeSingle:
          return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeBlob:
          return value;
        default:
          return value is Guid guid ? guid.ToString("B").ToUpperInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
      }
    }

    internal static object FromStorage(esriFieldType type, object value)
    {
      if (value == null || value is DBNull) return DBNull.Value;
      switch (type)
      {
        case esriFieldType.esriFieldTypeOID:
        case esriFieldType.esriFieldTypeInteger: return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeSmallInteger: return Convert.ToInt16(value, CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeSingle: return Convert.ToSingle(value, CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeDouble: return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeDate:
          return value is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None) : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        case esriFieldType.esriFieldTypeBlob: return value;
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
      if (ShapeIndex < 0) throw new COMException("The feature class '" + tableName + "' has no column '" + entry.ShapeField + "'.");
    }

    public esriGeometryType ShapeType { get { return _entry.GeometryType; } }
    public string ShapeFieldName { get { return FieldSet.get_Field(ShapeIndex).Name; } }
    public ISpatialReference SpatialReference { get { return _entry.SpatialReference; } }
    public IFeatureCursor Search(IQueryFilter filter, bool recycling) { return new SqliteCursor(this, filter, false); }

    /// <summary>As a geodatabase stores a shape: without the M and Z values that the feature class lacks.</summary>
    internal override IGeometry StoredShape(IGeometry shape)
    {
      bool dropM = !_entry.HasM && shape is IMAware m && m.MAware, dropZ = !_entry.HasZ && shape is IZAware z && z.ZAware;
      if (!dropM && !dropZ || !(shape is GeometryBase geometry)) return shape;
      IGeometry copy = geometry.Clone();
      if (dropM) ((IMAware)copy).MAware = false;
      if (dropZ) ((IZAware)copy).ZAware = false;
      return copy;
    }

    internal override object ReadValue(int index, object stored)
    {
      if (index != ShapeIndex) return base.ReadValue(index, stored);
      if (stored == null || stored is DBNull) return DBNull.Value;
      string text = stored.ToString();
      if (text.Trim().Length == 0) return DBNull.Value;
      IGeometry geometry = Conversion.ToGeometry(new JsonObject(text), _entry.GeometryType);
      if (geometry == null) return DBNull.Value;
      if (_entry.HasM && geometry is IMAware mAware && !mAware.MAware) mAware.MAware = true;
      if (_entry.HasZ && geometry is IZAware zAware && !zAware.ZAware) zAware.ZAware = true;
      if (geometry.SpatialReference == null) geometry.SpatialReference = _entry.SpatialReference;
      return geometry;
    }
  }

  /// <summary>A row of GDB_Catalog: what SQLite cannot hold about a table or feature class.</summary>
  internal sealed class CatalogEntry
  {
    public string TableName, AliasName, ShapeType, ShapeField = "Shape", FieldInfo;
    public bool HasM, HasZ, IsVersioned;
    public int Wkid;
    public double XYTolerance = double.NaN, MTolerance = double.NaN, XYResolution = double.NaN, MResolution = double.NaN;
    ISpatialReference _spatialReference;

    public esriGeometryType GeometryType
    {
      get { return Enum.TryParse(ShapeType, out esriGeometryType type) ? type : esriGeometryType.esriGeometryNull; }
    }

    public ISpatialReference SpatialReference
    {
      get
      {
        if (_spatialReference == null && ShapeType != null)
          _spatialReference = SpatialReferences.Create(Wkid, XYTolerance, MTolerance, XYResolution, MResolution);
        return _spatialReference;
      }
    }

    internal static CatalogEntry Read(SqliteDataReader r)
    {
      string S(string name) { int i = r.GetOrdinal(name); return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture); }
      double D(string name) { string s = S(name); return s == null ? double.NaN : double.Parse(s, CultureInfo.InvariantCulture); }
      bool B(string name) { string s = S(name); return s != null && s != "0" && !string.Equals(s, "false", StringComparison.OrdinalIgnoreCase); }
      var entry = new CatalogEntry
      {
        TableName = S("TableName"), AliasName = S("AliasName"), ShapeType = string.IsNullOrWhiteSpace(S("ShapeType")) ? null : S("ShapeType").Trim(),
        HasM = B("HasM"), HasZ = B("HasZ"), IsVersioned = B("IsVersioned"), FieldInfo = S("FieldInfo"),
        XYTolerance = D("XYTolerance"), MTolerance = D("MTolerance"), XYResolution = D("XYResolution"), MResolution = D("MResolution"),
      };
      entry.ShapeField = S("ShapeField") ?? "Shape";
      entry.Wkid = int.TryParse(S("Wkid"), out int wkid) ? wkid : 0;
      return entry;
    }

    internal void ApplyFieldInfo(FieldClass field, SqliteWorkspace workspace)
    {
      if (string.IsNullOrWhiteSpace(FieldInfo)) return;
      using var doc = JsonDocument.Parse(FieldInfo);
      JsonElement info = default;
      bool found = false;
      foreach (var property in doc.RootElement.EnumerateObject())
        if (string.Equals(property.Name, field.Name, StringComparison.OrdinalIgnoreCase)) { info = property.Value; found = true; break; }
      if (!found || info.ValueKind != JsonValueKind.Object) return;
      foreach (var p in info.EnumerateObject())
      {
        switch (p.Name.ToLowerInvariant())
        {
          case "alias": field.AliasName = p.Value.GetString(); break;
          case "domain": if (p.Value.ValueKind == JsonValueKind.String) field.Domain = workspace.FindDomain(p.Value.GetString()); break;
          case "nullable": field.IsNullable = p.Value.GetBoolean(); break;
          case "length": field.Length = p.Value.GetInt32(); break;
          case "editable": field.Editable = p.Value.GetBoolean(); break;
          case "defaultvalue":
            field.DefaultValue = p.Value.ValueKind == JsonValueKind.Null ? DBNull.Value
              : SqliteTable.FromStorage(field.Type, p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : (object)p.Value.GetDouble());
            break;
        }
      }
    }
  }

  /// <summary>Makes the spatial reference of a feature class from its catalog row.</summary>
  internal static class SpatialReferences
  {
    internal static ISpatialReference Create(int wkid, double xyTolerance, double mTolerance, double xyResolution, double mResolution)
    {
      ISpatialReference sr = new SpatialReferenceEnvironmentClass().CreateSpatialReference(wkid);
      if (sr is SpatialReferenceBase settable)
      {
        if (!double.IsNaN(xyTolerance)) settable.XYTolerance = xyTolerance;
        if (!double.IsNaN(mTolerance)) settable.MTolerance = mTolerance;
        if (!double.IsNaN(xyResolution)) settable.set_XYResolution(true, xyResolution);
        if (!double.IsNaN(mResolution)) settable.MResolution = mResolution;
      }
      return sr;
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

  /// <summary>A range domain from GDB_Domains.</summary>
  internal sealed class RangeDomainClass : IRangeDomain
  {
    public RangeDomainClass(string name, esriFieldType fieldType, object min, object max)
    {
      Name = name;
      FieldType = fieldType;
      MinValue = min;
      MaxValue = max;
    }

    public string Name { get; }
    public esriFieldType FieldType { get; }
    public object MinValue { get; }
    public object MaxValue { get; }
  }
}
