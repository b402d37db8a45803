// Stand-in for ArcGIS (ArcObjects Geodatabase): rows, row buffers and the search, update and insert cursors over SQLite tables.
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;
using Microsoft.Data.Sqlite;

namespace ESRI.ArcGIS.Geodatabase
{
  /// <summary>The values of a row not yet stored.</summary>
  internal class SqliteRowBuffer : IRowBuffer, IRowSubtypes
  {
    internal readonly SqliteTable Owner;
    internal readonly object[] Values;
    internal readonly HashSet<int> Changed = new HashSet<int>();

    internal SqliteRowBuffer(SqliteTable table)
    {
      Owner = table;
      Values = Enumerable.Repeat((object)DBNull.Value, table.FieldSet.FieldCount).ToArray();
      Value = new IndexedProperty<object>(get_Value);
    }

    public IFields Fields { get { return Owner.FieldSet; } }
    public IndexedProperty<object> Value { get; }
    public object get_Value(int index) { return Values[index]; }

    public void set_Value(int index, object value)
    {
      Values[index] = value ?? DBNull.Value;
      Changed.Add(index);
    }

    /// <summary>Sets the subtype field to the default subtype code; the stand-in's fields have no other default values.</summary>
    public void InitDefaultValues()
    {
      if (Owner.HasSubtype)
        set_Value(Owner.FieldSet.FindField(Owner.SubtypeFieldName), Owner.DefaultSubtypeCode);
    }

    protected IGeometry GetShape() { return Values[Owner.ShapeIndex] as IGeometry; }
    protected void SetShape(IGeometry shape) { set_Value(Owner.ShapeIndex, shape); }
  }

  internal sealed class SqliteFeatureBuffer : SqliteRowBuffer, IFeatureBuffer
  {
    internal SqliteFeatureBuffer(SqliteTable table) : base(table) { }
    public IGeometry Shape { get { return GetShape(); } set { SetShape(value); } }
  }

  /// <summary>A row of a table; a new row (from CreateRow) is inserted by its first Store.</summary>
  internal class SqliteRow : SqliteRowBuffer, IRow
  {
    long _oid = -1;

    internal SqliteRow(SqliteTable table) : base(table) { }

    internal void Loaded(long oid)
    {
      _oid = oid;
      Changed.Clear();
    }

    public bool HasOID { get { return Owner.OidIndex >= 0; } }
    /// <summary>
    /// Until its first Store, a new row here reports an OID of -1, unlike ArcObjects, whose
    /// CreateRow gives the row its ObjectID at once.
    /// </summary>
    public int OID { get { return (int)_oid; } }
    public ITable Table { get { return Owner; } }

    public void Store()
    {
      if (_oid < 0)
      {
        _oid = Owner.InsertValues(get_Value);
        Values[Owner.OidIndex] = (int)_oid;
      }
      else Owner.UpdateValues(_oid, Changed, get_Value);
      Changed.Clear();
    }

    public void Delete() { Owner.DeleteOid(_oid); }
  }

  internal sealed class SqliteFeature : SqliteRow, IFeature
  {
    internal SqliteFeature(SqliteTable table) : base(table) { }
    public IGeometry Shape { get { return GetShape(); } set { SetShape(value); } }
  }

  /// <summary>A search, update or insert cursor; the SQLite reader is released when the cursor is exhausted or disposed.</summary>
  internal sealed class SqliteCursor : ICursor, IFeatureCursor, IDisposable
  {
    readonly SqliteTable _table;
    readonly ISpatialFilter _spatial;
    readonly Dictionary<string, ISpatialReference> _outputSR;
    SqliteCommand _command;
    SqliteDataReader _reader;
    int[] _fieldOfColumn;

    internal SqliteCursor(SqliteTable table, IQueryFilter filter, bool insert)
    {
      _table = table;
      if (insert) return;
      _spatial = filter as ISpatialFilter;
      _outputSR = (filter as QueryFilterClass)?.OutputSpatialReferences;

      string prefix = (filter as IQueryFilterDefinition)?.PrefixClause;
      bool distinct = !string.IsNullOrWhiteSpace(prefix);
      string columns = "*";
      string subFields = filter?.SubFields;
      if (!string.IsNullOrWhiteSpace(subFields) && subFields.Trim() != "*")
      {
        var indexes = new List<int>();
        foreach (string name in subFields.Split(','))
        {
          int index = table.FindField(name);
          if (index >= 0 && !indexes.Contains(index)) indexes.Add(index);
        }
        if (!distinct && table.OidIndex >= 0 && !indexes.Contains(table.OidIndex)) indexes.Insert(0, table.OidIndex);
        if (_spatial != null && table.ShapeIndex >= 0 && !indexes.Contains(table.ShapeIndex)) indexes.Add(table.ShapeIndex);
        if (indexes.Count > 0) columns = string.Join(", ", indexes.Select(i => SqliteTable.Quote(table.FieldSet.get_Field(i).Name)));
      }
      string sql = "SELECT " + (distinct ? prefix.Trim() + " " : "") + columns + " FROM " + SqliteTable.Quote(table.TableName) + SqliteTable.WhereSql(filter);
      _command = table.Ws.Command(sql);
      _reader = _command.ExecuteReader();
      _fieldOfColumn = Enumerable.Range(0, _reader.FieldCount).Select(i => table.FindField(_reader.GetName(i))).ToArray();
    }

    public int FindField(string name) { return _table.FindField(name); }
    public IFeature NextFeature() { return NextRow() as IFeature; }

    public IRow NextRow()
    {
      while (_reader != null && _reader.Read())
      {
        SqliteRow row = _table.NewRow();
        long oid = -1;
        for (int column = 0; column < _fieldOfColumn.Length; column++)
        {
          int index = _fieldOfColumn[column];
          object stored = _reader.GetValue(column);
          row.Values[index] = _table.ReadValue(index, stored);
          if (index == _table.OidIndex) oid = Convert.ToInt64(stored);
        }
        row.Loaded(oid);
        IGeometry shape = _table.ShapeIndex >= 0 ? row.Values[_table.ShapeIndex] as IGeometry : null;
        // SpatialRel and SearchOrder are ignored in this stub: a row passes whenever its shape is
        // not disjoint from the filter geometry, which is the intersects test, whereas ArcObjects
        // applies the requested relation.
        if (_spatial != null && (shape == null || ((IRelationalOperator)_spatial.Geometry).Disjoint(shape))) continue;
        if (shape != null && _outputSR != null && _outputSR.TryGetValue(_table.FieldSet.get_Field(_table.ShapeIndex).Name, out ISpatialReference sr))
          shape.Project(sr);
        return row;
      }
      Dispose();
      return null;
    }

    public object InsertRow(IRowBuffer buffer)
    {
      return (int)_table.InsertValues(buffer.get_Value);
    }

    /// <summary>
    /// Does nothing in this stub, since InsertRow writes each row at once; in ArcObjects, Flush
    /// writes the rows that an insert cursor has buffered.
    /// </summary>
    public void Flush() { }

    public void Dispose()
    {
      _reader?.Dispose();
      _reader = null;
      _command?.Dispose();
      _command = null;
    }
  }
}
