// Stand-in for ArcGIS (ArcObjects Geodatabase): a workspace is one SQLite file; edit sessions and edit operations are SQLite savepoints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ESRI.ArcGIS.Geodatabase
{
  /// <summary>Opens a SQLite file as a workspace (its DEFAULT version).</summary>
  public partial class SqliteWorkspaceFactoryClass
  {
    /// <summary>
    /// hWnd is ignored in this stub. In ArcObjects it is the parent window for any dialog that the
    /// factory shows.
    /// </summary>
    public IWorkspace OpenFromFile(string fileName, int hWnd)
    {
      return new SqliteWorkspace(Path.GetFullPath(fileName), null, SqliteWorkspace.DefaultVersionName);
    }
  }

  /// <summary>
  /// A SQLite database as a workspace. The workspace opened from a file is the DEFAULT version; each child version is a
  /// SQLite file beside it and is a workspace of its own, as in ArcGIS.
  /// </summary>
  internal sealed partial class SqliteWorkspace : IWorkspace, IWorkspace2, IFeatureWorkspace, IWorkspaceEdit2, ITransactions,
    IDatabaseConnectionInfo2
  {
    internal readonly string FilePath;
    internal readonly SqliteWorkspace Root;
    readonly SqliteConnection _connection;
    readonly Dictionary<string, SqliteTable> _datasets = new Dictionary<string, SqliteTable>(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, CatalogEntry> _catalog;
    Dictionary<string, IDomain> _domains;
    bool _editing, _transaction;
    int _operations;

    internal SqliteWorkspace(string filePath, SqliteWorkspace root, string versionName)
    {
      FilePath = filePath;
      Root = root ?? this;
      _versionName = versionName;
      _connection = new SqliteConnection(new SqliteConnectionStringBuilder
      {
        DataSource = filePath, Mode = SqliteOpenMode.ReadWrite, Pooling = false, DefaultTimeout = 30,
      }.ToString());
      _connection.Open();
      Execute("CREATE TABLE IF NOT EXISTS GDB_EditLog (Seq INTEGER PRIMARY KEY AUTOINCREMENT, TableName TEXT NOT NULL, OID INTEGER NOT NULL)");
      Execute("CREATE TABLE IF NOT EXISTS GDB_VersionEdits (TableName TEXT NOT NULL, OID INTEGER NOT NULL, PRIMARY KEY (TableName, OID))");
      Execute("CREATE TABLE IF NOT EXISTS GDB_VersionState (Target TEXT PRIMARY KEY COLLATE NOCASE, BaseSeq INTEGER NOT NULL)");
      if (root == null) CreateVersionCatalog();
    }

    // SQL helpers

    internal SqliteCommand Command(string sql, params object[] args)
    {
      SqliteCommand cmd = _connection.CreateCommand();
      cmd.CommandText = sql;
      for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
      return cmd;
    }

    internal int Execute(string sql, params object[] args)
    {
      using (var cmd = Command(sql, args)) return cmd.ExecuteNonQuery();
    }

    internal object Scalar(string sql, params object[] args)
    {
      using (var cmd = Command(sql, args)) return cmd.ExecuteScalar();
    }

    /// <summary>The SQLite name of a table (case-insensitive), or null.</summary>
    internal string ResolveTableName(string name)
    {
      return (string)Scalar("SELECT name FROM sqlite_master WHERE type = 'table' AND name = @p0 COLLATE NOCASE", name);
    }

    // Catalog and domains

    internal CatalogEntry FindCatalogEntry(string tableName)
    {
      if (_catalog == null)
      {
        _catalog = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = Command("SELECT * FROM GDB_Catalog"))
        using (var reader = cmd.ExecuteReader())
          while (reader.Read())
          {
            CatalogEntry entry = CatalogEntry.Read(reader);
            _catalog[entry.TableName] = entry;
          }
      }
      return _catalog.TryGetValue(tableName, out CatalogEntry result) ? result : null;
    }

    internal IDomain FindDomain(string name)
    {
      if (_domains == null)
      {
        _domains = new Dictionary<string, IDomain>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = Command("SELECT Name, FieldType, Definition FROM GDB_Domains"))
        using (var reader = cmd.ExecuteReader())
          while (reader.Read())
            _domains[reader.GetString(0)] = ReadDomain(reader.GetString(0), reader.GetString(1), reader.GetString(2));
      }
      return _domains.TryGetValue(name, out IDomain domain) ? domain : null;
    }

    /// <summary>A coded value domain: its definition is <c>{"codedValues": [{"name", "code"}, ...]}</c>.</summary>
    static IDomain ReadDomain(string name, string fieldTypeName, string definition)
    {
      var fieldType = Enum.Parse<esriFieldType>(fieldTypeName);
      using JsonDocument doc = JsonDocument.Parse(definition);
      var values = new List<(string, object)>();
      foreach (JsonElement item in doc.RootElement.GetProperty("codedValues").EnumerateArray())
        values.Add((item.GetProperty("name").GetString(), SqliteTable.FromStorage(fieldType, item.GetProperty("code").GetDouble())));
      return new CodedValueDomainClass(name, fieldType, values);
    }

    // IWorkspace, IWorkspace2, IFeatureWorkspace

    public esriWorkspaceType Type { get { return esriWorkspaceType.esriRemoteDatabaseWorkspace; } }
    public string PathName { get { return Root.FilePath; } }
    public void ExecuteSQL(string sqlStmt) { Execute(sqlStmt); }
    /// <summary>
    /// This stub gives a fixed value, unlike ArcObjects, which reports the database system behind
    /// the connection.
    /// </summary>
    public esriConnectionDBMS ConnectionDBMS { get { return esriConnectionDBMS.esriDBMS_Unknown; } }
    /// <summary>The user that the database knows: the one running the process, as in the version locks.</summary>
    public string ConnectedUser { get { return Environment.UserName; } }

    /// <summary>
    /// The dataset type is ignored in this stub, so any SQLite table of that name counts.
    /// ArcObjects checks for a dataset of the given type.
    /// </summary>
    public bool get_NameExists(esriDatasetType type, string name) { return ResolveTableName(name) != null; }

    public ITable OpenTable(string name)
    {
      string tableName = ResolveTableName(name) ?? throw new COMException("The table '" + name + "' was not found.", unchecked((int)0x80040351));
      if (_datasets.TryGetValue(tableName, out SqliteTable table)) return table;
      CatalogEntry entry = FindCatalogEntry(tableName);
      // A table that is not versioned is the same in every version: it is edited in DEFAULT.
      if (Root != this && !entry.IsVersioned) return Root.OpenTable(tableName);
      table = entry.ShapeType != null ? new SqliteFeatureClass(this, tableName, entry) : new SqliteTable(this, tableName, entry);
      _datasets[tableName] = table;
      return table;
    }

    public IFeatureClass OpenFeatureClass(string name)
    {
      return (IFeatureClass)OpenTable(name);
    }

    // Edit sessions, edit operations and transactions

    public void StartEditing(bool withUndoRedo)
    {
      // withUndoRedo is ignored in this stub. In ArcObjects it turns on undo and redo of edit
      // operations.
      Execute("SAVEPOINT gdb_edit_session");
      _editing = true;
      _operations = 0;
    }

    public bool IsBeingEdited() { return _editing; }
    public bool IsInEditOperation { get { return _operations > 0; } }

    public void StartEditOperation()
    {
      _operations++;
      Execute("SAVEPOINT gdb_edit_op" + _operations);
    }

    public void StopEditOperation()
    {
      Execute("RELEASE gdb_edit_op" + _operations);
      _operations--;
    }

    public void AbortEditOperation()
    {
      Execute("ROLLBACK TO gdb_edit_op" + _operations);
      Execute("RELEASE gdb_edit_op" + _operations);
      _operations--;
    }

    public void StopEditing(bool saveEdits)
    {
      if (!saveEdits) Execute("ROLLBACK TO gdb_edit_session");
      Execute("RELEASE gdb_edit_session");
      _editing = false;
      _operations = 0;
    }

    public bool InTransaction { get { return _transaction; } }

    public void StartTransaction()
    {
      Execute("SAVEPOINT gdb_transaction");
      _transaction = true;
    }

    public void CommitTransaction()
    {
      Execute("RELEASE gdb_transaction");
      _transaction = false;
    }

    public void AbortTransaction()
    {
      Execute("ROLLBACK TO gdb_transaction");
      Execute("RELEASE gdb_transaction");
      _transaction = false;
    }

    internal static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
  }
}
