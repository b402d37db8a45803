/*
 * Helpers for building one line geometry across a series of routes that share a line and are
 * ranked by LineOrder. GetIntermediateRouteShapes collects copies of the route shapes lying
 * strictly between two line orders, flipping their order and orientation when travelling from a
 * higher order to a lower one. ConstructLineGeometry unions the from-route, those shapes and the
 * to-route into one polyline, and AggregateLocError merges the start and end locating errors into
 * a single result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.ArcGIS.Geometry;

namespace ESRI.Solutions.LRSServer.Utils
{
    internal static class StationSeriesUtil
    {
        public static IList<IPolyline> GetIntermediateRouteShapes(IList<NetworkRoute> lineRoutes, int fromLineOrder, int toLineOrder, out bool isReverseLineDirection)
        {
            // Example: from order 5 to order 2 counts as reverse. Routes with orders 3 and 4 are
            // kept (the ends are excluded), the list becomes 4, 3, and each shape is reversed.
            // Routes with no LineOrder are dropped.
            isReverseLineDirection = fromLineOrder > toLineOrder;
            int minLineOrder = Math.Min(fromLineOrder, toLineOrder);
            int maxLineOrder = Math.Max(fromLineOrder, toLineOrder);
            // Shapes are cloned, so reversing them leaves the routes' own shapes untouched. The
            // list keeps the input order of lineRoutes and is not sorted by LineOrder here.
            var intermediateRoutes = lineRoutes
                .Where(route => route.LineOrder != null && route.LineOrder > minLineOrder && route.LineOrder < maxLineOrder)
                .Select(route => route.Shape.Clone() as IPolyline)
                .Where(geom => !geom.IsNullOrEmpty())
                .ToList();
            if (isReverseLineDirection)
            {
                intermediateRoutes.Reverse();
                intermediateRoutes.ForEach(geom => geom.ReverseOrientation());
            }
            return intermediateRoutes;
        }

        public static IPolyline ConstructLineGeometry(IPolyline fromRoute, IList<IPolyline> intermediateRoutes, IPolyline toRoute, bool simplify)
        {
            if (intermediateRoutes == null)
            {
                intermediateRoutes = new List<IPolyline>();
            }
            // The list is ordered from-route, intermediates, to-route; a null intermediate list is
            // treated as empty.
            var routesForLine = new List<IPolyline>(intermediateRoutes.Count + 2) { fromRoute };
            routesForLine.AddRange(intermediateRoutes);
            routesForLine.Add(toRoute);
            return RouteGeometry.UnionPolylinesFastNoCloning(routesForLine, null, simplify, false);
        }

        public static LocatingError AggregateLocError(LocatingError fromLocError, LocatingError toLocError,
            IGeometry fromGeom, IGeometry toGeom, bool hasIntermediateRoutes)
        {
            // A miss on both ends counts as a miss overall only when no intermediate routes exist.
            // Otherwise StationOrMeasureNotFound on either side is treated like NoError below,
            // e.g. not-found at both ends with intermediates gives NoError.
            if (fromLocError == LocatingError.StationOrMeasureNotFound &&
                toLocError == LocatingError.StationOrMeasureNotFound &&
                !hasIntermediateRoutes)
            {
                return LocatingError.StationOrMeasureNotFound;
            }
            bool isStartValid = fromLocError == LocatingError.NoError || fromLocError == LocatingError.StationOrMeasureNotFound;
            bool isEndValid = toLocError == LocatingError.NoError || toLocError == LocatingError.StationOrMeasureNotFound;
            if (isStartValid && isEndValid)
            {
                return LocatingError.NoError;
            }
            // Exactly one side has a real error here, and the result names the failing side.
            if (isStartValid)
            {
                return LocatingError.EndStationOrMeasureNotFound;
            }
            if (isEndValid)
            {
                return LocatingError.StartStationOrMeasureNotFound;
            }
            // Both sides failed. If any geometry was still found, the result is
            // FromTillEndStationOrMeasureNotFound; otherwise it is
            // StartOrEndStationOrMeasureNotOnRoute.
            bool hasStart = !fromGeom.IsNullOrEmpty();
            bool hasEnd = !toGeom.IsNullOrEmpty();
            if (hasStart || hasEnd || hasIntermediateRoutes)
            {
                return LocatingError.FromTillEndStationOrMeasureNotFound;
            }
            return LocatingError.StartOrEndStationOrMeasureNotOnRoute;
        }
    }
}
