using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.FieldNames;

namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// A linear referencing system of a geodatabase: its networks, its LRS feature classes and its
  /// conflict prevention settings, as read from the LRS metadata by LrsRepository.
  /// </summary>
  public class Lrs
  {
    private IFeatureClass _redlineFeatureClass;

    public Guid LrsId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }

    public string CenterlineFCName { get; set; }
    public string CalibrationPointFCName { get; set; }
    public string RedlineFCName { get; set; }
    public LrsFieldNames FieldNames { get; set; } = new LrsFieldNames();
    public IList<Network> Networks { get; set; } = new List<Network>();

    /// <summary>True when routes and events must be locked before they are edited.</summary>
    public bool ConflictPreventionEnabled { get; set; }
    /// <summary>True when a user may take over the locks of another user in the same version.</summary>
    public bool AllowLockTransfer { get; set; }
    /// <summary>The lock root version: the version that edits are reconciled and posted to.</summary>
    public string DefaultVersionName { get; set; }

    /// <summary>The workspace the LRS was read from.</summary>
    [JsonIgnore]
    public IFeatureWorkspace FeatureWorkspace { get; set; }

    /// <summary>The prefix (owner and '.') of the LRS tables in the workspace; empty when they have none.</summary>
    [JsonIgnore]
    public string UserSchemaPrefix { get; set; } = "";

    [JsonIgnore]
    public IFeatureClass RedlineFeatureClass
    {
      get { return _redlineFeatureClass ?? (_redlineFeatureClass = FeatureWorkspace.OpenFeatureClass(GetFullyQualifiedName(RedlineFCName))); }
    }

    /// <summary>
    /// The name of an LRS dataset as it is opened in the workspace: prefixed by the user schema unless it
    /// already is qualified.
    /// </summary>
    public string GetFullyQualifiedName(string name)
    {
      if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(UserSchemaPrefix) || name.Contains("."))
        return name;
      return UserSchemaPrefix + name;
    }
  }
}
