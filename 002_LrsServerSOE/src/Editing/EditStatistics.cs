/*
 * Gathers, during an edit, the distinct route ids that were added, updated or deleted.
 * Station-series and redline routes are also tracked in their own sets, along with from/to route
 * pairs for line ranges. Editors feed it through CollectRouteId and CollectRange, and later code
 * reads the accessors.
 */
using System.Collections.Generic;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;

namespace ESRI.Solutions.LRSServer.Editing
{
  internal class EditStatistics
  {
    /// <summary>
    /// Hash sets keep each route id once, however many edits touch it.
    /// </summary>
    private readonly HashSet<string> _addedRouteIds = new HashSet<string>();
    private readonly HashSet<string> _addedRedlineRouteIds = new HashSet<string>();
    private readonly HashSet<string> _addedLineRouteIds = new HashSet<string>();

    private readonly HashSet<string> _updatedRouteIds = new HashSet<string>();
    private readonly HashSet<string> _updatedLineRouteIds = new HashSet<string>();

    private readonly HashSet<string> _deletedRouteIds = new HashSet<string>();
    private readonly HashSet<string> _deletedLineRouteIds = new HashSet<string>();

    private readonly List<RouteRange> _lineRouteRanges = new List<RouteRange>();

    /// <summary>
    /// The accessors return the live internal collections, so changes made through them alter these
    /// statistics.
    /// </summary>
    public ICollection<string> AddedRouteIds()
    {
      return _addedRouteIds;
    }

    public ICollection<string> AddedRedlineRouteIds()
    {
      return _addedRedlineRouteIds;
    }

    public ICollection<string> AddedLineRouteIds()
    {
      return _addedLineRouteIds;
    }

    public ICollection<string> UpdatedRouteIds()
    {
      return _updatedRouteIds;
    }

    public ICollection<string> UpdatedLineRouteIds()
    {
      return _updatedLineRouteIds;
    }

    public ICollection<string> DeletedRouteIds()
    {
      return _deletedRouteIds;
    }

    public ICollection<string> DeletedLineRouteIds()
    {
      return _deletedLineRouteIds;
    }

    public ICollection<RouteRange> LineRouteRanges()
    {
      return _lineRouteRanges;
    }

    /// <summary>
    /// A null or empty route id is ignored. A route id always goes into the set for its edit type.
    /// The redline flag matters only for adds, while the station-series flag also feeds the
    /// matching line set for every edit type.
    /// </summary>
    public void CollectRouteId(string routeId, esriLRSEditType editType, bool isRedline, bool isStationSeries)
    {
      if (string.IsNullOrEmpty(routeId))
      {
        return;
      }

      switch (editType)
      {
        case esriLRSEditType.Add:
          _addedRouteIds.Add(routeId);

          if (isRedline)
          {
            _addedRedlineRouteIds.Add(routeId);
          }

          if (isStationSeries)
          {
            _addedLineRouteIds.Add(routeId);
          }
          break;

        case esriLRSEditType.Update:
          _updatedRouteIds.Add(routeId);

          if (isStationSeries)
          {
            _updatedLineRouteIds.Add(routeId);
          }
          break;

        case esriLRSEditType.Delete:
          _deletedRouteIds.Add(routeId);

          if (isStationSeries)
          {
            _deletedLineRouteIds.Add(routeId);
          }
          break;
      }
    }

    /// <summary>
    /// Ranges are kept only when both ends are given and differ, so A to A or A to empty is
    /// dropped. Unlike the id sets, this list keeps duplicates.
    /// </summary>
    public void CollectRange(string fromRouteId, string toRouteId)
    {
      if (string.IsNullOrEmpty(fromRouteId) || string.IsNullOrEmpty(toRouteId) || fromRouteId == toRouteId)
      {
        return;
      }
      
      _lineRouteRanges.Add(new RouteRange { FromRouteId = fromRouteId, ToRouteId = toRouteId });
    }
  }
}
