// Stand-in for ArcGIS (ArcObjects Geodatabase): the workspace, table, row, cursor, filter, field, domain and version interfaces that the LRS server extension and its core library call.
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
  /// <summary>
  /// ArcObjects also has esriFieldTypeBlob and esriFieldTypeRaster. This stub lacks them, so no
  /// field here can report either type.
  /// </summary>
  public enum esriFieldType
  {
    esriFieldTypeSmallInteger = 0,
    esriFieldTypeInteger = 1,
    esriFieldTypeSingle = 2,
    esriFieldTypeDouble = 3,
    esriFieldTypeString = 4,
    esriFieldTypeDate = 5,
    esriFieldTypeOID = 6,
    esriFieldTypeGeometry = 7,
    esriFieldTypeGUID = 10,
    esriFieldTypeGlobalID = 11,
    esriFieldTypeXML = 12,
  }

  /// <summary>
  /// ArcObjects lists many dataset types, such as feature classes and feature datasets. This stub
  /// declares only the table type.
  /// </summary>
  public enum esriDatasetType
  {
    esriDTTable = 10,
  }

  /// <summary>
  /// This stub lacks esriFileSystemWorkspace, which ArcObjects has beside these two workspace
  /// types.
  /// </summary>
  public enum esriWorkspaceType
  {
    esriLocalDatabaseWorkspace = 1,
    esriRemoteDatabaseWorkspace = 2,
  }

  /// <summary>
  /// ArcObjects names further database systems, such as Informix and DB2, which this stub leaves
  /// out.
  /// </summary>
  public enum esriConnectionDBMS
  {
    esriDBMS_Unknown = 0,
    esriDBMS_Oracle = 1,
    esriDBMS_SQLServer = 3,
    esriDBMS_PostgreSQL = 5,
  }

  /// <summary>
  /// ArcObjects also has esriSearchOrderAttribute. This stub declares only the spatial search
  /// order.
  /// </summary>
  public enum esriSearchOrder
  {
    esriSearchOrderSpatial = 0,
  }

  /// <summary>
  /// Only the intersects relation is declared here. ArcObjects also has touches, within, contains
  /// and its other spatial relations.
  /// </summary>
  public enum esriSpatialRelEnum
  {
    esriSpatialRelIntersects = 1,
  }

  public enum esriVersionAccess
  {
    esriVersionAccessPrivate = 0,
    esriVersionAccessPublic = 1,
    esriVersionAccessProtected = 2,
  }

  // Workspaces

  public partial interface IWorkspace
  {
    esriWorkspaceType Type { get; }
    string PathName { get; }
    void ExecuteSQL(string sqlStmt);
  }

  public partial interface IWorkspace2
  {
    bool get_NameExists(esriDatasetType type, string name);
  }

  public partial interface IFeatureWorkspace
  {
    IFeatureClass OpenFeatureClass(string name);
    ITable OpenTable(string name);
  }

  public partial interface IWorkspaceEdit
  {
    void StartEditing(bool withUndoRedo);
    void StopEditing(bool saveEdits);
    bool IsBeingEdited();
    void StartEditOperation();
    void StopEditOperation();
    void AbortEditOperation();
  }

  public partial interface IWorkspaceEdit2 : IWorkspaceEdit
  {
    bool IsInEditOperation { get; }
  }

  public partial interface ITransactions
  {
    void StartTransaction();
    void CommitTransaction();
    void AbortTransaction();
    bool InTransaction { get; }
  }

  public partial interface IDatabaseConnectionInfo2
  {
    esriConnectionDBMS ConnectionDBMS { get; }
    string ConnectedUser { get; }
    /// <summary>The current date and time of the database server; a local database tells the local time.</summary>
    object ConnectionCurrentDateTime => System.DateTime.Now;
  }

  // Datasets

  public partial interface IDataset
  {
    string Name { get; }
    IWorkspace Workspace { get; }
  }

  public partial interface IGeoDataset
  {
    ISpatialReference SpatialReference { get; }
  }

  public partial interface IClass
  {
    IFields Fields { get; }
    int FindField(string name);
    bool HasOID { get; }
    string OIDFieldName { get; }
  }

  public partial interface ITable : IClass
  {
    IRow CreateRow();
    IRowBuffer CreateRowBuffer();
    ICursor Insert(bool useBuffering);
    ICursor Search(IQueryFilter queryFilter, bool recycling);
    void DeleteSearchedRows(IQueryFilter queryFilter);
  }

  public partial interface IFeatureClass : IClass
  {
    esriGeometryType ShapeType { get; }
    string ShapeFieldName { get; }
    IFeatureCursor Search(IQueryFilter filter, bool recycling);
  }

  public partial interface ISubtypes
  {
    bool HasSubtype { get; }
    int DefaultSubtypeCode { get; }
    string SubtypeFieldName { get; }
    IEnumSubtype Subtypes { get; }
    object get_DefaultValue(int subtypeCode, string fieldName);
    IDomain get_Domain(int subtypeCode, string fieldName);
  }

  public partial interface IEnumSubtype
  {
    string Next(out int subtypeCode);
  }

  // Rows and cursors

  public partial interface IRowBuffer
  {
    IFields Fields { get; }
    IndexedProperty<object> Value { get; }
    object get_Value(int index);
    void set_Value(int index, object value);
  }

  public partial interface IRow : IRowBuffer
  {
    bool HasOID { get; }
    int OID { get; }
    ITable Table { get; }
    void Store();
    void Delete();
  }

  public partial interface IFeature : IRow
  {
    IGeometry Shape { get; set; }
  }

  public partial interface IFeatureBuffer : IRowBuffer
  {
    IGeometry Shape { get; set; }
  }

  public partial interface IRowSubtypes
  {
    void InitDefaultValues();
  }

  public partial interface ICursor
  {
    IRow NextRow();
    object InsertRow(IRowBuffer buffer);
    void Flush();
  }

  public partial interface IFeatureCursor
  {
    int FindField(string name);
    IFeature NextFeature();
  }

  // Filters

  public partial interface IQueryFilter
  {
    string WhereClause { get; set; }
    string SubFields { get; set; }
    void AddField(string subField);
    void set_OutputSpatialReference(string fieldName, ISpatialReference outputSpatialReference);
  }

  /// <summary>Extra SQL of a query filter: the prefix clause (e.g. "DISTINCT") goes before the sub-fields.</summary>
  public partial interface IQueryFilterDefinition
  {
    string PrefixClause { get; set; }
  }

  public partial interface ISpatialFilter : IQueryFilter
  {
    IGeometry Geometry { get; set; }
    string GeometryField { get; set; }
    esriSpatialRelEnum SpatialRel { get; set; }
    esriSearchOrder SearchOrder { get; set; }
  }

  // Fields and domains

  public partial interface IFields
  {
    int FieldCount { get; }
    IndexedProperty<IField> Field { get; }
    IField get_Field(int index);
    int FindField(string name);
  }

  public partial interface IField
  {
    string Name { get; }
    string AliasName { get; }
    esriFieldType Type { get; }
    int Length { get; }
    bool IsNullable { get; }
    bool Editable { get; }
    object DefaultValue { get; }
    IDomain Domain { get; }
    /// <summary>The geometry definition of a geometry field; null for other fields.</summary>
    IGeometryDef GeometryDef { get; }
    IField Clone();
  }

  public partial interface IGeometryDef
  {
    bool HasZ { get; }
  }

  public partial interface IFieldEdit : IField
  {
    new string Name { get; set; }
    new string AliasName { get; set; }
    new esriFieldType Type { get; set; }
  }

  public partial interface IDomain
  {
    string Name { get; }
    esriFieldType FieldType { get; }
  }

  public partial interface ICodedValueDomain : IDomain
  {
    int CodeCount { get; }
    new IndexedProperty<string> Name { get; }
    IndexedProperty<object> Value { get; }
  }

  public partial interface IRangeDomain : IDomain
  {
    object MinValue { get; }
    object MaxValue { get; }
  }

  // Versions

  public partial interface IVersionedObject
  {
    bool IsRegisteredAsVersioned { get; }
    IVersion Version { get; }
  }

  public partial interface IVersionedWorkspace
  {
    IVersion DefaultVersion { get; }
    IVersion FindVersion(string name);
    IEnumVersionInfo Versions { get; }
    bool IsParentVersionChanged(IVersion parentVersion, IVersion childVersion);
  }

  public partial interface IVersion
  {
    string VersionName { get; }
    string Description { set; }
    esriVersionAccess Access { set; }
    IVersionInfo VersionInfo { get; }
    IEnumLockInfo VersionLocks { get; }
    IVersion CreateVersion(string newName);
    bool HasParent();
    void RefreshVersion();
    void Delete();
  }

  public partial interface IVersion2 : IVersion
  {
    bool IsParentVersionChanged(IVersion childVersion);
  }

  public partial interface IVersionEdit4
  {
    bool Reconcile4(string targetVersionName, bool acquireLock, bool abortIfConflicts, bool childWins, bool columnLevel);
    bool CanPost();
    void Post(string targetVersionName);
    /// <summary>Stand-in member: whether the version holds edits not yet posted to its parent.</summary>
    bool HasUnpostedEdits();
  }

  public partial interface IVersionInfo
  {
    string VersionName { get; }
    string Description { get; }
    esriVersionAccess Access { get; }
    IVersionInfo Parent { get; }
    IEnumVersionInfo Children { get; }
    bool IsOwner();
  }

  public partial interface IEnumVersionInfo
  {
    void Reset();
    IVersionInfo Next();
  }

  public partial interface ILockInfo
  {
    string UserName { get; }
  }

  public partial interface IEnumLockInfo
  {
    void Reset();
    ILockInfo Next();
  }

  // Geometry server

  public partial interface IGeometryServer
  {
    ISpatialReference FindSRByWKID(string authority, int wkid, int vcsWkid, bool xyHighPrecision, bool mzHighPrecision);
  }
}
