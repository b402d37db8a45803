using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Location;

namespace ESRI.Solutions.AdvancedLRS.Core.Utils
{
  /// <summary>
  /// Opens the feature classes of an LRS network and its events in a version of the LRS workspace; events that
  /// are not stored with their shapes are located on their routes (dynamic segmentation).
  /// </summary>
  public static class DynamicFeatureClass
  {
    /// <summary>
    /// The route feature class of the network in the named version (in the LRS workspace itself when versionName is empty).
    /// </summary>
    public static IFeatureClass GetNetworkFeatureClass(Lrs lrs, Network network, string versionName)
    {
      // A non-empty versionName requires a versioned workspace, or the cast in OpenVersion throws.
      IFeatureWorkspace workspace = OpenVersion(lrs.FeatureWorkspace, versionName);
      return workspace.OpenFeatureClass(lrs.GetFullyQualifiedName(network.PersistedFeatureClassName));
    }

    /// <summary>
    /// The feature class of the events of the event table in the named version of the workspace: the event feature
    /// class, or, when the events are not featurized, a route event source that locates the records of the event
    /// table on the routes of the network.
    /// </summary>
    /// <param name="lrs">The LRS of the events.</param>
    /// <param name="network">The network the events are located on.</param>
    /// <param name="eventTable">The event table.</param>
    /// <param name="eventName">The name of the events, for messages.</param>
    /// <param name="workspace">The workspace to open the events in; the LRS workspace when null.</param>
    /// <param name="userSchemaPrefix">The prefix of the event tables; the LRS user schema prefix when null.</param>
    /// <param name="versionName">The version; the given workspace itself when empty.</param>
    public static IFeatureClass GetEventFeatureClass(Lrs lrs, Network network, EventTable eventTable, string eventName,
      IFeatureWorkspace workspace = null, string userSchemaPrefix = null, string versionName = null)
    {
      // Opening the version of the given workspace lets the events and their routes be read in the
      // same version.
      IFeatureWorkspace versionWorkspace = OpenVersion(workspace ?? lrs.FeatureWorkspace, versionName);
      string prefix = userSchemaPrefix ?? lrs.UserSchemaPrefix;
      if (eventTable.IsFeaturized)
      {
        string name = eventTable.FeatureClassName;
        // A name that already contains a dot is taken as qualified and gets no prefix.
        if (!string.IsNullOrEmpty(prefix) && !name.Contains("."))
          name = prefix + name;
        return versionWorkspace.OpenFeatureClass(name);
      }

      ITable table = eventTable.GetExternalTable(versionWorkspace, prefix);
      // The network name is part of the message, so the failing event table can be found.
      if (table == null)
        throw new InvalidOperationException("The event table of '" + eventName + "' (network '" + network.Name + "') cannot be opened.");

      // The routes are opened in the same version workspace as the event table, so events are
      // located on that version's routes.
      var locator = new RouteLocatorClass
      {
        RouteFeatureClass = versionWorkspace.OpenFeatureClass(lrs.GetFullyQualifiedName(network.PersistedFeatureClassName)),
        RouteIDFieldName = network.PersistedFeatureClassRouteIdFieldName
      };
      var properties = new RouteEventPropertiesClass
      {
        EventRouteIDFieldName = eventTable.RouteIdFieldName,
        FromMeasureFieldName = eventTable.FromMeasureFieldName,
        ToMeasureFieldName = eventTable.ToMeasureFieldName
      };
      return new RouteEventSourceClass(table, locator, properties);
    }

    /// <summary>
    /// The feature class of the events of the event table in the version named gdbVersion.
    /// </summary>
    public static IFeatureClass GetEventFeatureClass(Lrs lrs, Network network, EventTable eventTable, string eventName, string gdbVersion)
    {
      // A null workspace and prefix select the LRS workspace and its prefix.
      return GetEventFeatureClass(lrs, network, eventTable, eventName, null, null, gdbVersion);
    }

    private static IFeatureWorkspace OpenVersion(IFeatureWorkspace workspace, string versionName)
    {
      // Without a versionName the workspace is used as it is. Otherwise the version found is used
      // as a feature workspace.
      return string.IsNullOrEmpty(versionName) ? workspace : (IFeatureWorkspace)((IVersionedWorkspace)workspace).FindVersion(versionName);
    }
  }
}
