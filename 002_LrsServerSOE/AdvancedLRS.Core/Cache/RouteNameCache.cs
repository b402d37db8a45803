using System;
using System.Collections.Generic;

namespace ESRI.Solutions.AdvancedLRS.Core.Cache
{
  /// <summary>
  /// The route names of route IDs: the name of the route's current time slice (open to date), else of its latest one.
  /// Routes that were not added are read from the route cache; unknown routes have a null name.
  /// </summary>
  public class RouteNameCache
  {
    private readonly RouteFeatureCache _routeCache;
    private readonly Dictionary<string, NetworkRoute> _latestRoutes = new Dictionary<string, NetworkRoute>();

    public RouteNameCache(RouteFeatureCache routeCache)
    {
      _routeCache = routeCache;
    }

    /// <summary>
    /// Takes the names of the routes.
    /// </summary>
    public void Add(IEnumerable<NetworkRoute> routes)
    {
      foreach (NetworkRoute route in routes)
      {
        if (string.IsNullOrEmpty(route.RouteId)) continue;
        NetworkRoute latest;
        if (!_latestRoutes.TryGetValue(route.RouteId, out latest) ||
            (route.ToDate ?? DateTime.MaxValue) >= (latest.ToDate ?? DateTime.MaxValue))
        {
          _latestRoutes[route.RouteId] = route;
        }
      }
    }

    /// <summary>
    /// The name of the route ID.
    /// </summary>
    public string Get(string routeId)
    {
      if (string.IsNullOrEmpty(routeId)) return null;
      if (!_latestRoutes.ContainsKey(routeId)) Add(_routeCache.Get(routeId));
      NetworkRoute route;
      return _latestRoutes.TryGetValue(routeId, out route) ? route.RouteName : null;
    }
  }
}
