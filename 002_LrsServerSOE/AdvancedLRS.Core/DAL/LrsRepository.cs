using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.DAL
{
  /// <summary>
  /// Reads the LRS metadata of a workspace: the table Lrs_Metadata, one row an LRS, whose Description holds
  /// the LRS as a JSON document (the properties of Lrs with camel-case names).
  /// </summary>
  public static class LrsRepository
  {
    /// <summary>
    /// The metadata table name; the user schema prefix is put in front of it when the table is
    /// opened.
    /// </summary>
    private const string MetadataTableName = "Lrs_Metadata";

    /// <summary>
    /// One shared options instance. JSON names are camel case, and enum values are read from their
    /// names, not from numbers.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
      PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
      Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// All LRSs of the workspace; empty when the workspace has no LRS metadata table.
    /// </summary>
    public static IList<Lrs> GetMultipleAsList(IFeatureWorkspace workspace, string userSchemaPrefix)
    {
      var result = new List<Lrs>();
      string tableName = (userSchemaPrefix ?? "") + MetadataTableName;
      // The existence check runs only for workspaces that implement IWorkspace2; for others
      // OpenTable is called directly, so the empty result holds only for the first kind.
      var workspace2 = workspace as IWorkspace2;
      if (workspace2 != null && !workspace2.get_NameExists(esriDatasetType.esriDTTable, tableName))
        return result;

      ITable table = workspace.OpenTable(tableName);
      int descriptionIndex = table.FindField("Description");
      ICursor cursor = table.Search(null, false);
      try
      {
        IRow row;
        while ((row = cursor.NextRow()) != null)
        {
          // Every row must hold JSON text in Description: a null value fails the string cast and
          // ends the whole read.
          Lrs lrs = JsonSerializer.Deserialize<Lrs>((string)row.get_Value(descriptionIndex), _jsonOptions);
          // The workspace and prefix are not in the JSON. They are set here so the LRS can later
          // open its own tables in this workspace.
          lrs.FeatureWorkspace = workspace;
          lrs.UserSchemaPrefix = userSchemaPrefix ?? "";
          result.Add(lrs);
        }
      }
      finally
      {
        // Runs even when deserialization throws, so the cursor is always released.
        ComReleaser.ReleaseCOMObject(cursor);
      }
      return result;
    }

    /// <summary>
    /// The LRS with the given ID, read again from the workspace; null when it is no longer there.
    /// </summary>
    public static Lrs GetSingleByObjectId(IFeatureWorkspace workspace, Guid lrsId, string userSchemaPrefix)
    {
      // Reads every LRS again on each call, with no caching. When IDs repeat, the first row in
      // cursor order wins.
      return GetMultipleAsList(workspace, userSchemaPrefix).FirstOrDefault(lrs => lrs.LrsId == lrsId);
    }
  }
}
