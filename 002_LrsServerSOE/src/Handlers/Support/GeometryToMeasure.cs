/*
 * Finds the route and measure at which a point geometry lies on an M-aware network. Locate
 * projects the input into the network's spatial reference. With a route ID it fetches that one
 * route from the cache. Without one it runs a temporal spatial query, buffered when the tolerance
 * is positive, and tests every route returned. Each candidate route goes through
 * LoadLocationGroup, which adds one location per distinct measure at the nearest point or records
 * an error, and FixFinalLocationError then sets the group's error from how many locations were
 * gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.Cache;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Parameters;

namespace ESRI.Solutions.LRSServer.Handlers.Support
{
    internal class GeometryToMeasure
    {
        private Network _network;
        private IFeatureClass _networkFeatureClass;
        private DateTime _viewDate;
        private double _tolerance;
        private ISpatialReference _networkSR;
        private ISpatialReference _outSR;
        private double _networkMTolerance;
        /// <summary>
        /// Kept squared so vertex distances can be compared without a square root; an XY tolerance
        /// of 0.01 gives 0.0001.
        /// </summary>
        private double _networkXYToleranceSquared;

        public GeometryToMeasure(Network network, IFeatureClass networkFeatureClass, DateTime viewDate, double tolerance, ISpatialReference outSR)
        {
            _network = network;
            _networkFeatureClass = networkFeatureClass;
            _viewDate = viewDate;
            _tolerance = tolerance;
            _networkSR = networkFeatureClass.GetSpatialReference();
            _outSR = outSR;
            _networkMTolerance = networkFeatureClass.GetMTolerance();
            double networkXYTolerance = networkFeatureClass.GetXYTolerance();
            _networkXYToleranceSquared = networkXYTolerance*networkXYTolerance;
        }

        public RouteMeasureLocationGroup Locate(RouteMeasureGeometry routeGeometryLocation, RouteFeatureCache routeCache)
        {
            // Starts as FailedToLocate, so a query that returns no routes leaves this error in
            // place; FixFinalLocationError replaces it only once a location has been added.
            RouteMeasureLocationGroup locationGroup = new RouteMeasureLocationGroup() { LocatingError = LocatingError.FailedToLocate };

            IGeometry shape = routeGeometryLocation.Geometry;
            if (shape == null)
            {
                return locationGroup;
            }

            // Project to network SR using best transformation.
            ISpatialReference inSR = shape.SpatialReference;
            // The caller's geometry is projected in place, and inSR is read first because the
            // buffer below must be built in the input units.
            shape.ProjectWithBestTransformation(_networkSR);
            if (String.IsNullOrEmpty(routeGeometryLocation.RouteId))
            {
                IQueryFilter queryFilter = new SpatialFilterClass
                {
                    GeometryField = _networkFeatureClass.ShapeFieldName,
                    SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects,
                    
                };
                queryFilter.AppendTemporalFilter(_network.FromDateFieldName, _network.ToDateFieldName, _viewDate, _networkFeatureClass.GetWorkspace(), false);
                ((ISpatialFilter)queryFilter).SubFields = _network.PersistedFeatureClassRouteIdFieldName + "," + _networkFeatureClass.ShapeFieldName;
                // The copy is taken back to the input reference so the tolerance is in the
                // caller's units, then the buffer is projected for the query; with no positive
                // tolerance only routes the exact shape touches are found.
                if (_tolerance > 0)
                {
                    IGeometry geom = shape.Clone();
                    geom.ProjectWithBestTransformation(inSR);
                    geom = ((ITopologicalOperator)geom).Buffer(_tolerance);
                    geom.ProjectWithBestTransformation(_networkSR);
                    ((ISpatialFilter)queryFilter).Geometry = geom;
                }
                else
                {
                    ((ISpatialFilter)queryFilter).Geometry = shape;
                }

                // The unbuffered shape is still the point measured from, so the buffer only widens
                // which routes are tested.
                QueryRouteLocations(queryFilter, shape, locationGroup);
            }
            else
            {
                IPolyline routeShape = routeCache.Get(routeGeometryLocation.RouteId).FirstOrDefault().IfNotNull(route => route.Shape as IPolyline);
                locationGroup.LocatingError = LocatingError.TargetLocationNotFoundInSource;
                LoadLocationGroup(locationGroup, routeShape, shape, routeGeometryLocation.RouteId);
            }
            FixFinalLocationError(locationGroup);

            return locationGroup;
        }

        private void QueryRouteLocations(IQueryFilter queryFilter, IGeometry queryPoint, RouteMeasureLocationGroup locationGroup)
        {
            using (ComReleaser __comReleaser = new ComReleaser())
            {
                // A recycling cursor reuses one feature object between NextFeature calls, so each
                // shape is used at once inside the loop; the releaser frees the cursor when the
                // block ends.
                IFeatureCursor cursor = _networkFeatureClass.Search(queryFilter, true);
                __comReleaser.ManageLifetime(cursor);

                int routeIdFieldIndex = _networkFeatureClass.Fields.FieldIndex(_network.PersistedFeatureClassRouteIdFieldName);
                IFeature found;
                while ((found = cursor.NextFeature()) != null)
                {
                    string routeId = found.get_Value(routeIdFieldIndex).ToNullableString();
                    IPolyline shape = found.Shape as IPolyline;
                    LoadLocationGroup(locationGroup, shape, queryPoint, routeId);
                }
            }
        }

        /// <summary>
        /// Only changes the error when locations exist: one gives None and several give
        /// AmbiguousLocation, whether they come from two routes or from one looped route.
        /// </summary>
        private void FixFinalLocationError(RouteMeasureLocationGroup locationGroup)
        {
            if (locationGroup.Locations.Count == 1) 
            {
                locationGroup.LocatingError = LocatingError.None;
            }
            else if (locationGroup.Locations.Count > 1)
            {
                locationGroup.LocatingError = LocatingError.AmbiguousLocation;
            }
        }

        /// <summary>
        /// Either sets an error and adds nothing, or adds at least one location; an error set here
        /// for one route survives only if no route adds a location.
        /// </summary>
        private void LoadLocationGroup(RouteMeasureLocationGroup locationGroup, IPolyline routeShape, IGeometry queryPoint, string routeId)
        {
            if (routeShape.IsNullOrEmpty())
            {
                locationGroup.LocatingError = LocatingError.RouteGeometryEmpty;
                return;
            }

            if (!routeShape.IsMAware())
            {
                locationGroup.LocatingError = LocatingError.RouteHasNoMeasures;
                return;
            }

            // A missing nearest point, or one whose M is NaN or infinite, is reported as
            // OutOfRange.
            IPoint closestPoint = routeShape.QueryClosestPoint(queryPoint as IPoint);
            if (closestPoint.IsNullOrEmpty() || closestPoint.M.IsNaNOrInfinity())
            {
                locationGroup.LocatingError = LocatingError.OutOfRange;
                return;
            }
            var closestMeasure = closestPoint.M;
            // The measure was already copied into closestMeasure, so dropping Ms here only leaves
            // the returned point with X and Y.
            if (closestPoint is IMAware)
            {
                IMAware mAware = closestPoint as IMAware;
                mAware.DropMs();
                mAware.MAware = false;
            }

            ICollection<double> foundMeasures = new List<double>();

            // This will find all vertices that may overlap and be equal in measure (looped routes could do this)
            IPointCollection pointCollection = (IPointCollection) routeShape;
            IPoint vertex = new PointClass();
            // Keeps the measure of each vertex within XY tolerance of the nearest point, unless a
            // kept measure is within M tolerance of it. For example, a loop whose start (M 0) and
            // end (M 10) share one position gives measures 0 and 10, so two locations and
            // AmbiguousLocation.
            for (int iPoint = 0, pointCount = pointCollection.PointCount; iPoint < pointCount; iPoint++)
            {
                pointCollection.QueryPoint(iPoint, vertex);
                var vertexM = vertex.M;
                var vertexPointDeltaX = closestPoint.X - vertex.X;
                var vertexPointDeltaY = closestPoint.Y - vertex.Y;
                if ((vertexPointDeltaX*vertexPointDeltaX) + (vertexPointDeltaY*vertexPointDeltaY) <= _networkXYToleranceSquared &&
                    !vertexM.IsNaNOrInfinity() && !foundMeasures.Any(meas => meas.IsWithinTolerance(vertexM, _networkMTolerance)))
                {
                    foundMeasures.Add(vertexM);
                }
            }
            // When the nearest point is not near any vertex, its interpolated measure is used.
            if (foundMeasures.IsEmpty())
            {
                foundMeasures.Add(closestMeasure);
            }

            // Projected only after the vertex test, which needs network coordinates.
            if (_outSR != null)
            {
                closestPoint.ProjectWithBestTransformation(_outSR);
            }
            // Every location from this route holds the same point object.
            foreach (double foundMeasure in foundMeasures)
            {
                RouteMeasureLocation location = new RouteMeasureLocation {RouteId = routeId, Measure = foundMeasure, GeometryType = esriGeometryType.esriGeometryPoint, Geometry = closestPoint};
                locationGroup.Locations.Add(location);
            }
        }
    }
}
