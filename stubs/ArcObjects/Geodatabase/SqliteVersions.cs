// Stand-in for ArcGIS (ArcObjects Geodatabase): versions. DEFAULT is the database itself; a child version is a copy of its
// parent in a SQLite file beside it, with a log of the rows edited in it. The catalog of versions is the table GDB_Versions of DEFAULT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ESRI.ArcGIS.Geodatabase
{
  internal sealed partial class SqliteWorkspace : IVersionedWorkspace, IVersion2, IVersionEdit4
  {
    internal const string DefaultVersionName = "DEFAULT";

    readonly string _versionName;
    readonly Dictionary<string, SqliteWorkspace> _openVersions = new Dictionary<string, SqliteWorkspace>(StringComparer.OrdinalIgnoreCase);
    string _reconciledWith;

    internal sealed class VersionRow
    {
      public string Name, Parent, Owner, Description, FileName;
      public esriVersionAccess Access;
    }

    /// <summary>Makes the catalog of versions, with DEFAULT, in the DEFAULT workspace.</summary>
    void CreateVersionCatalog()
    {
      Execute("CREATE TABLE IF NOT EXISTS GDB_Versions (Name TEXT PRIMARY KEY COLLATE NOCASE, Parent TEXT, Owner TEXT, " +
              "Access INTEGER NOT NULL, Description TEXT, FileName TEXT, Created TEXT)");
      Execute("INSERT OR IGNORE INTO GDB_Versions (Name, Parent, Owner, Access, Description, FileName, Created) " +
              "VALUES (@p0, NULL, @p1, @p2, '', NULL, @p3)", DefaultVersionName, Environment.UserName, (int)esriVersionAccess.esriVersionAccessPublic, Now());
    }

    internal List<VersionRow> ReadVersions(string name = null)
    {
      var rows = new List<VersionRow>();
      string sql = "SELECT Name, Parent, Owner, Access, Description, FileName FROM GDB_Versions" + (name == null ? " ORDER BY Created, Name" : " WHERE Name = @p0");
      using (var cmd = name == null ? Root.Command(sql) : Root.Command(sql, name))
      using (var r = cmd.ExecuteReader())
        while (r.Read())
          rows.Add(new VersionRow
          {
            Name = r.GetString(0), Parent = r.IsDBNull(1) ? null : r.GetString(1), Owner = r.IsDBNull(2) ? "" : r.GetString(2),
            Access = (esriVersionAccess)r.GetInt32(3), Description = r.IsDBNull(4) ? "" : r.GetString(4), FileName = r.IsDBNull(5) ? null : r.GetString(5),
          });
      return rows;
    }

    internal VersionRow ReadVersion(string name)
    {
      VersionRow row = ReadVersions(name).FirstOrDefault();
      // "OWNER.NAME" finds the version NAME.
      if (row == null && name.Contains('.')) row = ReadVersions(name.Substring(name.LastIndexOf('.') + 1)).FirstOrDefault();
      return row;
    }

    VersionRow Row { get { return ReadVersion(_versionName); } }

    // IVersionedWorkspace

    public IVersion DefaultVersion { get { return Root; } }

    public IVersion FindVersion(string name)
    {
      VersionRow row = Root.ReadVersion(name) ?? throw new COMException("The version '" + name + "' was not found.", unchecked((int)0x80040215));
      if (row.FileName == null) return Root;
      if (Root._openVersions.TryGetValue(row.Name, out SqliteWorkspace open)) return open;
      var version = new SqliteWorkspace(Path.Combine(Path.GetDirectoryName(Root.FilePath), row.FileName), Root, row.Name);
      Root._openVersions[row.Name] = version;
      return version;
    }

    public IEnumVersionInfo Versions { get { return new EnumVersionInfo(Root.ReadVersions().Select(v => (IVersionInfo)new VersionInfoClass(Root, v))); } }

    public bool IsParentVersionChanged(IVersion parentVersion, IVersion childVersion)
    {
      return ((IVersion2)parentVersion).IsParentVersionChanged(childVersion);
    }

    // IVersion, IVersion2

    public string VersionName { get { return _versionName; } }
    public string Description { set { Root.Execute("UPDATE GDB_Versions SET Description = @p0 WHERE Name = @p1", value, _versionName); } }
    public esriVersionAccess Access { set { Root.Execute("UPDATE GDB_Versions SET Access = @p0 WHERE Name = @p1", (int)value, _versionName); } }
    public IVersionInfo VersionInfo { get { return new VersionInfoClass(Root, Row); } }

    /// <summary>A version in an edit session is locked by the user running it.</summary>
    public IEnumLockInfo VersionLocks { get { return new EnumLockInfo(_editing ? new[] { Environment.UserName } : new string[0]); } }

    public bool HasParent() { return Root != this; }
    /// <summary>
    /// This method does nothing in this stub, while in ArcObjects it brings the version up to date
    /// with changes that other sessions committed to it.
    /// </summary>
    public void RefreshVersion() { }

    public IVersion CreateVersion(string newName)
    {
      if (Root.ReadVersions(newName).Count > 0) throw new COMException("The version '" + newName + "' already exists.", unchecked((int)0x80040216));
      string fileName = Path.GetFileNameWithoutExtension(Root.FilePath) + ".version." + FileSafe(newName) + ".sqlite";
      string path = Path.Combine(Path.GetDirectoryName(Root.FilePath), fileName);
      File.Delete(path);
      using (var copy = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
      {
        copy.Open();
        _connection.BackupDatabase(copy);
      }
      long baseSeq = MaxSeq();
      var child = new SqliteWorkspace(path, Root, newName);
      child.Execute("DELETE FROM GDB_VersionEdits");
      child.Execute("DELETE FROM GDB_VersionState");
      child.SetBaseSeq(_versionName, baseSeq);
      Root.Execute("INSERT INTO GDB_Versions (Name, Parent, Owner, Access, Description, FileName, Created) VALUES (@p0, @p1, @p2, @p3, '', @p4, @p5)",
        newName, _versionName, Environment.UserName, (int)esriVersionAccess.esriVersionAccessPrivate, fileName, Now());
      Root._openVersions[newName] = child;
      return child;
    }

    static string FileSafe(string name)
    {
      var text = new StringBuilder();
      foreach (char c in name.ToLowerInvariant()) text.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
      return text.ToString();
    }

    public void Delete()
    {
      if (Root == this) throw new COMException("The DEFAULT version cannot be deleted.", unchecked((int)0x80040219));
      if (!VersionInfo.IsOwner()) throw new COMException("The version '" + _versionName + "' is owned by another user.", unchecked((int)0x8004021C));
      if (Root.ReadVersions().Any(v => string.Equals(v.Parent, _versionName, StringComparison.OrdinalIgnoreCase)))
        throw new COMException("The version '" + _versionName + "' has child versions.", unchecked((int)0x8004021A));
      if (_editing) throw new COMException("The version '" + _versionName + "' is in use.", unchecked((int)0x8004021B));
      Root.Execute("DELETE FROM GDB_Versions WHERE Name = @p0", _versionName);
      Root._openVersions.Remove(_versionName);
      _connection.Dispose();
      File.Delete(FilePath);
    }

    public bool IsParentVersionChanged(IVersion childVersion)
    {
      var child = (SqliteWorkspace)childVersion;
      return child != this && MaxSeq() > child.BaseSeq(_versionName);
    }

    // Edit log: every edit of a versioned table is logged (GDB_EditLog); edits made in a child version are also its pending edits (GDB_VersionEdits).

    internal void LogEdit(string table, long oid, bool userEdit)
    {
      Execute("INSERT INTO GDB_EditLog (TableName, OID) VALUES (@p0, @p1)", table, oid);
      if (userEdit && Root != this) Execute("INSERT OR IGNORE INTO GDB_VersionEdits (TableName, OID) VALUES (@p0, @p1)", table, oid);
    }

    long MaxSeq() { return Convert.ToInt64(Scalar("SELECT IFNULL(MAX(Seq), 0) FROM GDB_EditLog")); }

    long BaseSeq(string target)
    {
      return Convert.ToInt64(Scalar("SELECT BaseSeq FROM GDB_VersionState WHERE Target = @p0", target));
    }

    void SetBaseSeq(string target, long seq) { Execute("INSERT OR REPLACE INTO GDB_VersionState (Target, BaseSeq) VALUES (@p0, @p1)", target, seq); }

    HashSet<(string, long)> ReadEdits(string sql, params object[] args)
    {
      var edits = new HashSet<(string, long)>();
      using (var cmd = Command(sql, args))
      using (var r = cmd.ExecuteReader())
        while (r.Read()) edits.Add((r.GetString(0).ToUpperInvariant(), r.GetInt64(1)));
      return edits;
    }

    /// <summary>ObjectIDs of versioned tables come from one counter in DEFAULT, so that rows added in different versions never share one.</summary>
    internal long AllocateOid(string table, string oidField, long localMax)
    {
      Execute("CREATE TABLE IF NOT EXISTS GDB_ObjectIds (TableName TEXT PRIMARY KEY COLLATE NOCASE, LastOid INTEGER NOT NULL)");
      long last = Convert.ToInt64(Scalar("SELECT IFNULL(MAX(LastOid), 0) FROM GDB_ObjectIds WHERE TableName = @p0", table));
      long rootMax = Convert.ToInt64(Scalar("SELECT IFNULL(MAX(" + SqliteTable.Quote(oidField) + "), 0) FROM " + SqliteTable.Quote(table)));
      long next = Math.Max(Math.Max(last, rootMax), localMax) + 1;
      Execute("INSERT OR REPLACE INTO GDB_ObjectIds (TableName, LastOid) VALUES (@p0, @p1)", table, next);
      return next;
    }

    static void CopyRow(SqliteWorkspace source, SqliteWorkspace target, string table, long oid, bool userEdit)
    {
      var sourceTable = (SqliteTable)source.OpenTable(table);
      string tableSql = SqliteTable.Quote(sourceTable.TableName), oidSql = SqliteTable.Quote(sourceTable.OIDFieldName);
      var names = new List<string>();
      var values = new List<object>();
      using (var cmd = source.Command("SELECT * FROM " + tableSql + " WHERE " + oidSql + " = @p0", oid))
      using (var r = cmd.ExecuteReader())
        if (r.Read())
          for (int i = 0; i < r.FieldCount; i++)
          {
            names.Add(SqliteTable.Quote(r.GetName(i)));
            values.Add(r.GetValue(i));
          }
      if (names.Count > 0)
        target.Execute("INSERT OR REPLACE INTO " + tableSql + " (" + string.Join(", ", names) + ") VALUES (" +
                       string.Join(", ", values.Select((v, i) => "@p" + i)) + ")", values.ToArray());
      else target.Execute("DELETE FROM " + tableSql + " WHERE " + oidSql + " = @p0", oid);
      target.LogEdit(sourceTable.TableName, oid, userEdit);
    }

    // IVersionEdit4

    /// <summary>
    /// Brings into this version the rows that the target version changed since this one was created or last reconciled with it.
    /// A row edited on both sides is a conflict: with abortIfConflicts nothing changes; else the child's row is kept when childWins.
    /// Answers whether there were conflicts.
    /// </summary>
    public bool Reconcile4(string targetVersionName, bool acquireLock, bool abortIfConflicts, bool childWins, bool columnLevel)
    {
      var target = (SqliteWorkspace)FindVersion(targetVersionName);
      long targetSeq = target.MaxSeq();
      HashSet<(string, long)> changed = target.ReadEdits("SELECT DISTINCT TableName, OID FROM GDB_EditLog WHERE Seq > @p0", BaseSeq(target._versionName));
      HashSet<(string, long)> mine = ReadEdits("SELECT TableName, OID FROM GDB_VersionEdits");
      // Conflicts are found by row here, so columnLevel has no effect, whereas ArcObjects compares
      // single columns when it is true. acquireLock is ignored as well, whereas ArcObjects then
      // takes a lock on the target version for the reconcile.
      bool conflicts = changed.Overlaps(mine);
      if (conflicts && abortIfConflicts) return true;

      foreach ((string table, long oid) in changed)
        if (!(childWins && mine.Contains((table, oid)))) CopyRow(target, this, table, oid, false);
      SetBaseSeq(target._versionName, targetSeq);
      _reconciledWith = target._versionName;
      return conflicts;
    }

    /// <summary>Whether rows edited in this version are still to be posted to its parent (DEFAULT has none).</summary>
    public bool HasUnpostedEdits()
    {
      return Root != this && Convert.ToInt64(Scalar("SELECT COUNT(*) FROM GDB_VersionEdits")) > 0;
    }

    public bool CanPost()
    {
      var target = (SqliteWorkspace)FindVersion(_reconciledWith);
      return target.MaxSeq() == BaseSeq(target._versionName);
    }

    /// <summary>Writes the rows edited in this version into the target version, which it was just reconciled with; stops the edit operation.</summary>
    public void Post(string targetVersionName)
    {
      var target = (SqliteWorkspace)FindVersion(targetVersionName);
      foreach ((string table, long oid) in ReadEdits("SELECT TableName, OID FROM GDB_VersionEdits")) CopyRow(this, target, table, oid, true);
      SetBaseSeq(target._versionName, target.MaxSeq());
      Execute("DELETE FROM GDB_VersionEdits");
      if (IsInEditOperation) StopEditOperation();
    }
  }

  internal sealed class VersionInfoClass : IVersionInfo
  {
    readonly SqliteWorkspace _root;
    readonly SqliteWorkspace.VersionRow _row;

    internal VersionInfoClass(SqliteWorkspace root, SqliteWorkspace.VersionRow row)
    {
      _root = root;
      _row = row;
    }

    public string VersionName { get { return _row.Name; } }
    public string Description { get { return _row.Description; } }
    public esriVersionAccess Access { get { return _row.Access; } }

    /// <summary>The connected user (the user running the process) owns the versions it created.</summary>
    public bool IsOwner() { return string.Equals(_row.Owner, Environment.UserName, StringComparison.OrdinalIgnoreCase); }

    public IVersionInfo Parent
    {
      get
      {
        SqliteWorkspace.VersionRow parent = _row.Parent == null ? null : _root.ReadVersion(_row.Parent);
        return parent == null ? null : new VersionInfoClass(_root, parent);
      }
    }

    public IEnumVersionInfo Children
    {
      get
      {
        return new EnumVersionInfo(_root.ReadVersions().Where(v => string.Equals(v.Parent, _row.Name, StringComparison.OrdinalIgnoreCase))
          .Select(v => (IVersionInfo)new VersionInfoClass(_root, v)));
      }
    }
  }

  internal sealed class EnumVersionInfo : IEnumVersionInfo
  {
    readonly List<IVersionInfo> _items;
    int _next;

    internal EnumVersionInfo(IEnumerable<IVersionInfo> items) { _items = items.ToList(); }
    public void Reset() { _next = 0; }
    public IVersionInfo Next() { return _next < _items.Count ? _items[_next++] : null; }
  }

  internal sealed class LockInfoClass : ILockInfo
  {
    internal LockInfoClass(string userName) { UserName = userName; }
    public string UserName { get; }
  }

  internal sealed class EnumLockInfo : IEnumLockInfo
  {
    readonly string[] _users;
    int _next;

    internal EnumLockInfo(string[] users) { _users = users; }
    public void Reset() { _next = 0; }
    public ILockInfo Next() { return _next < _users.Length ? new LockInfoClass(_users[_next++]) : null; }
  }
}
