/*
 * Turns measures along a redline (a shape with a FromMeasure–ToMeasure range) into point and
 * polyline shapes. Measures map linearly onto distance along the shape, using the ratio of the
 * measure span to the total shape length. CreatePoint validates the redline, checks the measure
 * against the range widened by the M tolerance, clamps it and walks the segments to the matching
 * location. CreatePolyline finds its start point the same way, looks up the segment holding it,
 * then walks forward along that path until the requested measure span is used up. When built with
 * Z enabled, every returned shape is made Z-aware with Z set to 0.
 */
using System;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.ArcGIS.Geometry;


namespace ESRI.Solutions.LRSServer.Utils
{
    internal class RedlineEventShapeGenerator
    {
        /// <summary>
        /// When true, CreatePoint and CreatePolyline make their results Z-aware with a constant Z
        /// of 0.
        /// </summary>
        private bool _isEventZEnabled;

        public RedlineEventShapeGenerator(bool isEventZEnabled)
        {
            _isEventZEnabled = isEventZEnabled;
        }
        public  IPoint CreatePoint(Redline redline, double measure)
        {
            if (!IsValidRedline(redline))
            {
                return null;
            }
            double tolerance = redline.Shape.SpatialReference.GetMTolerance();
            // The range is widened by the M tolerance so near misses are still accepted; e.g. for
            // range 10–20 with tolerance 0.001, a measure of 9.9995 passes and is clamped to 10,
            // while 9.99 returns null.
            if ((measure < redline.FromMeasure - tolerance) ||
                (measure > redline.ToMeasure + tolerance))
            {
                return null;
            }
            // Clamping is needed because ConvertRedlineMeasureToPoint rejects anything outside the
            // exact FromMeasure–ToMeasure range, with no tolerance.
            measure = Math.Min(Math.Max(measure, redline.FromMeasure.Value), redline.ToMeasure.Value);
            IPoint pt = ConvertRedlineMeasureToPoint(measure, redline);
            if (_isEventZEnabled)
            {
                MakeZAware(pt);
            }
            return pt;
        }

        public IPolyline CreatePolyline(Redline redline, double fromMeasure, double toMeasure)
        {
            if (!IsValidRedline(redline))
            {
                return null;
            }
            double tolerance = redline.Shape.SpatialReference.GetMTolerance();
            // Equal or reversed measures are rejected, so a zero-length span never produces a
            // polyline.
            if ( (fromMeasure >= toMeasure)  ||
                 (fromMeasure < redline.FromMeasure - tolerance) ||
                 (toMeasure > redline.ToMeasure + tolerance) )
            {
                return null;
            }
            // Only the start is clamped; toMeasure stays as given, and the walk below still stops
            // at the last vertex of the path if the span runs past it.
            fromMeasure = Math.Max(fromMeasure, redline.FromMeasure.Value);

            IPoint fromPt = ConvertRedlineMeasureToPoint(fromMeasure, redline);
            if (fromPt != null)
            {
                // The start point is matched to the first segment, across all paths in order,
                // whose X/Y bounding box contains it; a point sitting on a vertex matches the
                // segment that ends there.
                IGeometryCollection redlinePath = (IGeometryCollection)redline.Shape;
                for (int i = 0; i < redlinePath.GeometryCount; i++)
                {
                    var lane = (IPointCollection)redlinePath.Geometry[i];
                    int pointsLength = lane.PointCount;
                    for (int j = 1; j < pointsLength; j++)
                    {
                        IPoint pre = lane.get_Point(j - 1);
                        IPoint cur = lane.get_Point(j);
                        if ((fromPt.X >= pre.X && fromPt.X <= cur.X ||
                             fromPt.X >= cur.X && fromPt.X <= pre.X) &&
                            (fromPt.Y >= pre.Y && fromPt.Y <= cur.Y ||
                             fromPt.Y >= cur.Y && fromPt.Y <= pre.Y))
                        {
                            // The span is kept in measure units; CreatePolylineOnRedlineLength
                            // converts each segment to measure units while walking.
                            double maxRedlineLength = toMeasure - fromMeasure;
                            IPolyline polyline = CreatePolylineOnRedlineLength(redline, fromPt, pointsLength, i, j, maxRedlineLength);
                            if (_isEventZEnabled)
                            {
                                MakeZAware(polyline);
                            }
                            return polyline;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Requires both measures to be present and finite and the shape to be non-empty; the
        /// ordering of FromMeasure and ToMeasure is not checked.
        /// </summary>
        private bool IsValidRedline(Redline redline)
        {
            return redline.FromMeasure != null
                && !redline.FromMeasure.Value.IsNaNOrInfinity()
                && redline.ToMeasure != null
                && !redline.ToMeasure.Value.IsNaNOrInfinity()
                && !redline.Shape.IsNullOrEmpty();
        }

        /// <param name="redlineLength">The length in redline measure units.</param>
        double RedlineToPolylineLength(double redlineLength, Redline redline)
        {
            // Converts measure units to shape length: the factor is measure span per unit of
            // length. E.g. measures 0–50 on a 100-unit shape give a factor of 0.5, so 10 measure
            // units become 20 units of length. A zero-length shape yields 0.
            var polylineLength = ((IPolyline) redline.Shape).Length;

            if (polylineLength == 0)
            {
                return 0;
            }

            var conversionFactor = (redline.ToMeasure.Value - redline.FromMeasure.Value)/polylineLength;
            return redlineLength/conversionFactor;
        }

        double PolylineToRedlineLength(double polylineLength, Redline redline)
        {
            // Inverse of RedlineToPolylineLength: with the same factor of 0.5, 20 units of length
            // become 10 measure units.
            var totalPolylineLength = ((IPolyline)redline.Shape).Length;

            if (totalPolylineLength == 0)
            {
                return 0;
            }

            var conversionFactor = (redline.ToMeasure.Value - redline.FromMeasure.Value)/totalPolylineLength;
            return polylineLength*conversionFactor;
        }

        IPoint ConvertRedlineMeasureToPoint(double redlineMeasure, Redline redline)
        {
            var redlines = (IGeometryCollection)redline.Shape;

            // These comparisons are exact, so callers must clamp the measure into range first.
            if (redlineMeasure < redline.FromMeasure ||
                redlineMeasure > redline.ToMeasure)
            {
                return null;
            }
            // The exact end measures return the existing first vertex of the first path or the
            // last vertex of the last path, with no interpolation.
            if (redlineMeasure == redline.FromMeasure)
            {
                return ((IPointCollection) redlines.Geometry[0]).Point[0];
            }
            if (redlineMeasure == redline.ToMeasure)
            {
                IPointCollection lastLane = (IPointCollection) redlines.Geometry[redlines.GeometryCount - 1];
                return lastLane.Point[lastLane.PointCount - 1];
            }
            // Segment lengths are added across all paths in order; any gap between paths does not
            // count toward the distance.
            double distanceFromStart = RedlineToPolylineLength(redlineMeasure - redline.FromMeasure.Value, redline);
            double lengthCntr = 0;
            for (int i = 0; i < redlines.GeometryCount; i++)
            {
                IPointCollection lane = (IPointCollection) redlines.Geometry[i];
                int pointsLength = lane.PointCount;
                for (int j = 1; j < pointsLength; j++)
                {
                    IPoint pre = lane.Point[j - 1];
                    IPoint cur = lane.Point[j];

                    // The line object is used only to measure the segment's length.
                    ILine line = new LineClass();
                    line.FromPoint = pre;
                    line.ToPoint = cur;
                    double length = line.Length;
                    if (lengthCntr + length > distanceFromStart)
                    {
                        return CreatePoint(pre, cur, distanceFromStart - lengthCntr);
                    }
                    // The add and the compare are combined: an exact hit on a vertex returns that
                    // vertex instead of interpolating a new point.
                    if ((lengthCntr += length) == distanceFromStart)
                    {
                        return cur;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Geometries exposing IZ (such as polylines) get a constant Z of 0, and a bare point gets
        /// its Z set directly.
        /// </summary>
        private void MakeZAware(IGeometry geom)
        {
            ((IZAware)geom).ZAware = true;
            if (geom is IZ)
            {
                ((IZ) geom).SetConstantZ(0);
            }
            else if (geom is  IPoint)
            {
                ((IPoint) geom).Z = 0;
            }
        }

        /// <summary>
        /// Walks only the path at startPathIdx, from vertex startPointIdx onward; pointsLength is
        /// that path's vertex count. Example with a factor of 0.5 and a span of 10: a first segment
        /// of 12 length adds 6 (total 6). The next segment of 20 length would add 10, reaching 16,
        /// so the remaining 4 becomes 8 units of length and the path ends 8 units into that
        /// segment.
        /// </summary>
        IPolyline CreatePolylineOnRedlineLength(Redline redline, IPoint startPoint, int pointsLength, int startPathIdx,
            int startPointIdx, double maxRedlineLength)
        {
            IPointCollection path = new PathClass();
            path.AddPoint(startPoint);

            var redlines = (IGeometryCollection) redline.Shape;
            IPoint start = null;
            IPoint end = null;
            double realLength = 0;
            for (int k = startPointIdx; k < pointsLength; k++)
            {
                // The first segment runs from the interpolated start point, and later segments run
                // from the previous vertex.
                start = start == null ? startPoint : end;

                end = ((IPointCollection) redlines.Geometry[startPathIdx]).Point[k];
                ILine line = new LineClass();
                line.SpatialReference = start.SpatialReference;
                line.FromPoint = start;
                line.ToPoint = end;

                double lineLength = line.Length;
                double geomLength = PolylineToRedlineLength(lineLength, redline);
                // On overshoot the segment is cut at the remaining measure, converted back to
                // length, and the walk ends at the cut point.
                if (realLength + geomLength > maxRedlineLength)
                {
                    geomLength = maxRedlineLength - realLength;
                    lineLength = RedlineToPolylineLength(geomLength, redline);
                    IPoint newPt = CreatePoint(start, end, lineLength);
                    path.AddPoint(newPt);
                    break;
                }

                realLength += geomLength;
                path.AddPoint(end);
                // An exact match ends the path on the vertex itself, with no extra point added.
                if (realLength == maxRedlineLength)
                {
                    break;
                }
            }

            var polyline = new PolylineClass();
            polyline.SpatialReference = redline.Shape.SpatialReference;
            var collection = (IGeometryCollection) polyline;
            collection.AddGeometry((IPath) path);

            return polyline;
        }

        /// <summary>
        /// Moves length units from point1 toward point2. Because atan of the slope lies between
        /// -π/2 and π/2, offsetX is never negative, so the X branch picks the sign from the
        /// direction along X. For example, (0,0)→(3,4) with length 5 gives slope 4/3, cos 0.6 and
        /// sin 0.8, which lands on (3,4).
        /// </summary>
        IPoint CreatePoint(IPoint point1, IPoint point2, double length)
        {
            var slope = GetSlope(point1, point2);
            var offsetY = length*Math.Sin(Math.Atan(slope));
            var offsetX = length*Math.Cos(Math.Atan(slope));

            var xVal = point1.X <= point2.X ? (point1.X + offsetX) : (point1.X - offsetX);
            double yVal;
            // For a negative slope, offsetY is already negative, so the signs flip. E.g.
            // (0,4)→(3,0) with length 5 gives offsetY −4, and 4 + (−4) = 0 lands on (3,0). The new
            // point carries no Z.
            if (slope >= 0)
            {
                yVal = point1.Y <= point2.Y ? (point1.Y + offsetY) : (point1.Y - offsetY);
            }
            else
            {
                yVal = point1.Y <= point2.Y ? (point1.Y - offsetY) : (point1.Y + offsetY);
            }

            var newPt = new PointClass();
            newPt.SpatialReference = point1.SpatialReference;
            newPt.X = xVal;
            newPt.Y = yVal;

            return newPt;
        }
        
        double GetSlope(IPoint point1, IPoint point2)
        {
            var deltaY = (point2.Y) - (point1.Y);
            var deltaX = (point2.X) - (point1.X);

            //need special treatment if denominator is 0
            if (deltaX == 0)
                deltaX = .000000001;

            // For a vertical segment the slope becomes huge with the sign of deltaY, so atan
            // approaches ±π/2 and nearly all of the offset goes into Y.
            return deltaY / deltaX;
        }
    }
}
