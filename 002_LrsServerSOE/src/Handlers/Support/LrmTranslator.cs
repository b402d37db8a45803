/*
 * Translates route-and-measure locations on a source network into routes and measures on a target
 * network. For each requested location, Translate takes the source route from the cache and builds
 * a geometry from it: a point for a single measure, a subcurve for a measure range, or the whole
 * route when no measure is given. That geometry is projected into the target network's spatial
 * reference. Target routes are then queried through RouteFeature.GetFeatureCursor at the request's
 * view date and intersected with it. A point intersection yields one measure; a line intersection
 * yields one from/to pair per part, built by the two CreateQryRouteInfo overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.AdvancedLRS.Core.Cache;

namespace ESRI.Solutions.LRSServer.Handlers.Support
{
    internal class LrmTranslator
    {
        private NetworkLayerInfo _sourceNetworkLayer;
        private RouteFeatureCache _sourceRouteCache;

        public LrmTranslator(NetworkLayerInfo sourceNetworkLayer, RouteFeatureCache sourceRouteCache)
        {
            _sourceNetworkLayer = sourceNetworkLayer;
            _sourceRouteCache = sourceRouteCache;
        }

        public List<QryRouteInfo> Translate(Lrs targetLrs, Network targetNetwork, QueryAttributeSetParameters qryParams)
        {
            List<QryRouteInfo> result = new List<QryRouteInfo>();
            // The target feature class is opened in the requested geodatabase version, and its
            // spatial reference is the one every source geometry is projected into.
            IFeatureClass fcNetwork = LrsLayerUtil.GetVersionedWorkspace(targetLrs.FeatureWorkspace, qryParams.GdbVersion, "gdbVersion").OpenFeatureClass(targetLrs.GetFullyQualifiedName(targetNetwork.PersistedFeatureClassName));
            ISpatialReference outSpatialReference = fcNetwork.GetSpatialReference();
            int idxRouteId = fcNetwork.FindField(targetNetwork.PersistedFeatureClassRouteIdFieldName);
            // A location whose cached source route is missing or empty, or whose measures do not
            // fall on it, adds no rows; a location crossing several target routes adds several.
            foreach (var routeMeasureLocation in qryParams.Locations)
            {
                string sourceRouteId = routeMeasureLocation.RouteId;
                IPolyline sourceRouteShape = _sourceRouteCache.Get(sourceRouteId).FirstOrDefault().IfNotNull(route => route.Shape as IPolyline);
                if (!sourceRouteShape.IsNullOrEmpty())
                {
                    IGeometry sourceLocationGeometry = null;
                    if (routeMeasureLocation.Measure != null)
                    {
                        // Points
                        sourceLocationGeometry = sourceRouteShape.GetFirstPointAtM(routeMeasureLocation.Measure.Value);
                        if (sourceLocationGeometry.IsNullOrEmpty())
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Lines
                        if (routeMeasureLocation.FromMeasure != null || routeMeasureLocation.ToMeasure != null)
                        {
                            IMSegmentation segmentation = (IMSegmentation)sourceRouteShape;
                            // A missing end defaults to the route's lowest or highest measure; for
                            // example, FromMeasure 2 with no ToMeasure on a route measured 0 to 10
                            // takes the stretch from 2 to 10.
                            var fMeas = routeMeasureLocation.FromMeasure ?? segmentation.MMin;
                            var tMeas = routeMeasureLocation.ToMeasure ?? segmentation.MMax;
                            sourceLocationGeometry = sourceRouteShape.GetSubcurveBetweenMs(fMeas, tMeas);
                            if (sourceLocationGeometry.IsNullOrEmpty())
                            {
                                continue;
                            }
                        }
                    }
                    // Null means no measure was given, so the whole route is used; it is cloned
                    // because the projection below changes geometry in place and would otherwise
                    // alter the cached shape.
                    IGeometry cleanedGeometry = sourceLocationGeometry ?? sourceRouteShape.Clone();

                    cleanedGeometry.ProjectWithBestTransformation(outSpatialReference);

                    using (ComReleaser __comReleaser = new ComReleaser())
                    {
                        // Searches target routes against the projected geometry using the
                        // network's date and route ID fields at the request's view date; the
                        // releaser frees the cursor after the loop.
                        var ftrCursor = RouteFeature.GetFeatureCursor(cleanedGeometry, fcNetwork, targetNetwork.FromDateFieldName, targetNetwork.ToDateFieldName, targetNetwork.PersistedFeatureClassRouteIdFieldName, null, qryParams.TemporalViewDate);
                        __comReleaser.ManageLifetime(ftrCursor);
                        IFeature found;
                        while ((found = ftrCursor.NextFeature()) != null)
                        {
                            string targetRouteId = found.get_Value(idxRouteId).ToNullableString();
                            if (!String.IsNullOrEmpty(targetRouteId))
                            {
                                IPolyline targetLocationShape = found.Shape as IPolyline;
                                if (!targetLocationShape.IsNullOrEmpty())
                                {
                                    // Dimension 0 for a point and 1 otherwise keeps the
                                    // intersection the same kind as the source location, so a line
                                    // location yields overlapping stretches rather than crossing
                                    // points.
                                    esriGeometryDimension dim = cleanedGeometry.GeometryType == esriGeometryType.esriGeometryPoint ? esriGeometryDimension.esriGeometry0Dimension : esriGeometryDimension.esriGeometry1Dimension;
                                    IGeometry intersection = ((ITopologicalOperator)targetLocationShape).Intersect(cleanedGeometry, dim);
                                    if (!intersection.IsNullOrEmpty())
                                    {
                                        if (intersection.GeometryType == esriGeometryType.esriGeometryPolyline)
                                        {
                                            IGeometryCollection intersectionCollection = (IGeometryCollection)intersection;
                                            int geomCount = intersectionCollection.GeometryCount;
                                            // A single-part result is read directly as a polyline;
                                            // several parts, where the range overlaps the target
                                            // route in separate stretches, each give their own
                                            // row.
                                            if (geomCount == 1)
                                            {
                                                IPolyline intersectedLine = (IPolyline)intersection;
                                                result.Add(CreateQryRouteInfo(sourceRouteId, targetRouteId, intersectedLine.FromPoint, intersectedLine.ToPoint, targetLocationShape));
                                            }
                                            else
                                            {
                                                for (int iCurve = 0; iCurve < geomCount; iCurve++)
                                                {
                                                    ICurve intersectedCurve = (ICurve)intersectionCollection.Geometry[iCurve];
                                                    result.Add(CreateQryRouteInfo(sourceRouteId, targetRouteId, intersectedCurve.FromPoint, intersectedCurve.ToPoint, targetLocationShape));
                                                }
                                            }
                                        }
                                        else if (intersection.GeometryType == esriGeometryType.esriGeometryPoint)
                                        {
                                            // The point's measure is read from the target route
                                            // and stored as returned, including when it is null.
                                            double? measure = MeasureUtil.GetMeasure((IPoint)intersection, targetLocationShape);
                                            result.Add(CreateQryRouteInfo(sourceRouteId, targetRouteId, measure, null, null));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a result row; the point branch fills only the measure and the range overload
        /// fills only from and to.
        /// </summary>
        private QryRouteInfo CreateQryRouteInfo(string locationRouteId, string eventRouteId, double? measure, double? fromMeasure = null, double? toMeasure = null)
        {
            return new QryRouteInfo() {LocationRouteId = locationRouteId, EventRouteId = eventRouteId, Measure = measure, FromMeasure = fromMeasure, ToMeasure = toMeasure};
        }

        /// <summary>
        /// Measures both ends of an intersected part on the target route. OrderValues is applied
        /// because a part's endpoint order follows its geometry, and that need not match increasing
        /// measure on the target route.
        /// </summary>
        private QryRouteInfo CreateQryRouteInfo(string locationRouteId, string eventRouteId, IPoint fromPoint, IPoint toPoint, IPolyline targetShape)
        {
            var fromMeasure = MeasureUtil.GetMeasure(fromPoint, targetShape);
            var toMeasure = MeasureUtil.GetMeasure(toPoint, targetShape);
            GenericUtils.OrderValues(ref fromMeasure, ref toMeasure);
            return CreateQryRouteInfo(locationRouteId, eventRouteId, null, fromMeasure, toMeasure);
        }
    }
}
