using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.Solutions.AdvancedLRS.Core.DAL
{
  /// <summary>
  /// Reads the LRS metadata of a workspace: the table Lrs_Metadata, one row an LRS, whose Description holds
  /// the LRS as a JSON document (the properties of Lrs with camel-case names).
  /// </summary>
  public static class LrsRepository
  {
    private const string MetadataTableName = "Lrs_Metadata";

    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      PropertyNameCaseInsensitive = true,
      ReadCommentHandling = JsonCommentHandling.Skip,
      AllowTrailingCommas = true,
      Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// All LRSs of the workspace; empty when the workspace has no LRS metadata table.
    /// </summary>
    public static IList<Lrs> GetMultipleAsList(IFeatureWorkspace workspace, string userSchemaPrefix)
    {
      var result = new List<Lrs>();
      if (workspace == null)
        return result;

      string tableName = (userSchemaPrefix ?? "") + MetadataTableName;
      var workspace2 = workspace as IWorkspace2;
      if (workspace2 != null && !workspace2.get_NameExists(esriDatasetType.esriDTTable, tableName))
        return result;

      ITable table = workspace.OpenTable(tableName);
      int nameIndex = table.FindField("Name");
      int descriptionIndex = table.FindField("Description");
      ICursor cursor = table.Search(null, false);
      try
      {
        IRow row;
        while ((row = cursor.NextRow()) != null)
        {
          string name = nameIndex < 0 ? null : row.get_Value(nameIndex) as string;
          string json = descriptionIndex < 0 ? null : row.get_Value(descriptionIndex) as string;
          result.Add(Parse(json, row.OID, name, workspace, userSchemaPrefix));
        }
      }
      finally
      {
        (cursor as IDisposable)?.Dispose();
      }
      return result;
    }

    /// <summary>
    /// The LRS with the given ID, read again from the workspace; null when it is no longer there.
    /// </summary>
    public static Lrs GetSingleByObjectId(IFeatureWorkspace workspace, Guid lrsId, string userSchemaPrefix)
    {
      return GetMultipleAsList(workspace, userSchemaPrefix).FirstOrDefault(lrs => lrs.LrsId == lrsId);
    }

    private static Lrs Parse(string json, int objectId, string name, IFeatureWorkspace workspace, string userSchemaPrefix)
    {
      Lrs lrs = string.IsNullOrWhiteSpace(json) ? new Lrs() : JsonSerializer.Deserialize<Lrs>(json, _jsonOptions) ?? new Lrs();
      if (lrs.LrsId == Guid.Empty)
        lrs.LrsId = new Guid(objectId, 0, 0, new byte[8]);
      if (string.IsNullOrEmpty(lrs.Name))
        lrs.Name = name;
      lrs.FeatureWorkspace = workspace;
      lrs.UserSchemaPrefix = userSchemaPrefix ?? "";
      return lrs;
    }
  }
}
