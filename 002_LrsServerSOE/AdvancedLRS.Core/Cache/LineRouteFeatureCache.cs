using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.Cache
{
  /// <summary>
  /// The routes of a network that supports lines, by line ID: <see cref="IdBasedRecordCache{T}.Get"/> gives the routes of a line.
  /// </summary>
  public class LineRouteFeatureCache : RouteFeatureCache
  {
    public LineRouteFeatureCache(Lrs lrs, Network network, IFeatureClass routeFeatureClass)
      : base(lrs, network, routeFeatureClass)
    {
    }

    protected override FieldInfo KeyField => LineIdField;

    /// <summary>The routes of a line in line order, then by from date.</summary>
    protected override IEnumerable<KeyValuePair<int, NetworkRoute>> Order(IEnumerable<KeyValuePair<int, NetworkRoute>> routes)
    {
      return routes.OrderBy(pair => pair.Value.LineOrder ?? int.MaxValue).ThenBy(pair => pair.Value.FromDate.HasValue).ThenBy(pair => pair.Value.FromDate);
    }

    protected override string GetKey(NetworkRoute route)
    {
      return route.LineId;
    }

    /// <summary>
    /// The cached routes (of the loaded lines) that have the route ID.
    /// </summary>
    public IEnumerable<NetworkRoute> FindByRouteId(string routeId)
    {
      return GetAll().Where(route => route.RouteId == routeId);
    }
  }
}
