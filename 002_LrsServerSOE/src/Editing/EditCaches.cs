/*
 * Holds the per-edit caches of route features, redline features and, when the network supports
 * lines, line routes. Each cache is paired with a set of route ids to be cached. Both feature
 * classes are opened by fully qualified name through the edit workspace, so the caches read that
 * workspace's version. Route names are looked up through a lazily built name cache.
 */
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.Cache;

namespace ESRI.Solutions.LRSServer.Editing
{
  internal class EditCaches
  {
    public readonly RouteFeatureCache RouteCache;
    /// <summary>
    /// Route ids gathered here are meant to be loaded into RouteCache, and the two sets below pair
    /// with their caches the same way.
    /// </summary>
    public readonly HashSet<string> RouteIdsForRouteCaching = new HashSet<string>();
    public readonly RedlineFeatureCache RedlineCache;
    public readonly HashSet<string> RouteIdsForRedlineCaching = new HashSet<string>();

    public readonly bool SupportsLines;
    /// <summary>
    /// Stays null when the network does not support lines, so callers must check SupportsLines or
    /// test for null.
    /// </summary>
    public readonly LineRouteFeatureCache LineRouteCache;
    public readonly HashSet<string> RouteIdsForLineCaching = new HashSet<string>();

    private RouteNameCache _routeNameCache;

    public EditCaches(LrsInfo lrsInfo, Network network, IWorkspace editWorkspace)
    {
      string name = lrsInfo.Lrs.GetFullyQualifiedName(network.PersistedFeatureClassName);
      IFeatureClass routeFeatureClass = ((IFeatureWorkspace) editWorkspace).OpenFeatureClass(name);

      string redlineFCName = lrsInfo.Lrs.GetFullyQualifiedName(lrsInfo.Lrs.RedlineFCName);
      IFeatureClass redlineFeatureClass = ((IFeatureWorkspace) editWorkspace).OpenFeatureClass(redlineFCName);

      RouteCache = new RouteFeatureCache(lrsInfo.Lrs, network, routeFeatureClass);
      RedlineCache = new RedlineFeatureCache(lrsInfo.Lrs, redlineFeatureClass);

      SupportsLines = network.SupportsLines;
      if (SupportsLines)
      {
        LineRouteCache = new LineRouteFeatureCache(lrsInfo.Lrs, network, routeFeatureClass);
      }
    }

    public string GetRouteName(string routeId)
    {
      // The name cache is filled on the first call from everything RouteCache and LineRouteCache
      // hold at that moment.
      if (_routeNameCache == null)
      {
        _routeNameCache = new RouteNameCache(RouteCache);
        _routeNameCache.Add(RouteCache.GetAll());
        if (LineRouteCache != null)
        {
          _routeNameCache.Add(LineRouteCache.GetAll());
        }
      }

      return _routeNameCache.Get(routeId);
    }
  }
}
