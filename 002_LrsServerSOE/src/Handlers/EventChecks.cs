using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.LRSServer.Handlers
{
    /// <summary>
    /// A class to detect route location errors in an event layer.
    /// </summary>
    internal static class EventChecks
    {
        #region Range Checks 

        /// <summary>
        /// Calculate events with measures that are not within the route measure range.
        /// </summary>
        /// <param name="eventsOnRoute"></param>
        /// <param name="routeShape"></param>
        /// <param name="fromMeasure"></param>
        /// <param name="toMeasure"></param>
        /// <param name="mTolerance"></param>
        /// <param name="xyTolerance"></param>
        /// <param name="returnGeometry"></param>
        /// <returns></returns>
        public static IList<QcOutputRecord> DetectMeasuresOutOfRange(IList<QcEventSegment> eventsOnRoute, IPolyline routeShape, double? fromMeasure, double? toMeasure, double mTolerance, double xyTolerance, bool returnGeometry)
        {
            // Returns null rather than an empty list whenever there is nothing to report, so
            // callers must handle null.
            if (eventsOnRoute.IsEmpty())
            {
                return null;
            }

            // Check for measure gaps in the route
            var routeGaps = GetRouteMeasureGaps(routeShape, mTolerance, xyTolerance);
            // Whenever MMin and MMax are usable the two end ranges are always added, so an empty
            // list here only means the route was skipped.
            if (routeGaps.IsEmpty())
            {
                return null;
            }

            // Check for event locations that fall within the route gaps and return list of locations in and nearby
            // the route gap 
            var invalidEvents = GetInvalidEvents(eventsOnRoute, routeGaps, fromMeasure, toMeasure, mTolerance);
            if (invalidEvents.IsEmpty())
            {
                return null;
            }

            // Organize/package results
            IList<QcOutputRecord> invalidEventLocations = new List<QcOutputRecord>();
            foreach (QcMultipointSegment evt in invalidEvents)
            {
                double from = evt.FromM;
                double to = evt.ToM;

                IGeometry invalidMeasurePoints = returnGeometry ? evt.GetInvalidMeasurePoints(routeShape) : null;

                invalidEventLocations.Add(new QcOutputRecord(QcCheckType.MeasureNotOnRoute, evt.EventId, from, to, invalidMeasurePoints));
            }

            return invalidEventLocations;
        }

        private static List<Segment> GetRouteMeasureGaps(IPolyline routeShape, double mTolerance, double xyTolerance)
        {
            List<Segment> gaps = new List<Segment>();

            //If the output event geometry uses truncated measures, MMin and MMax are the first and last measurable vertex in the route shape.
            //Otherwise, MMin and MMax are the first and last vertex in the measured route shape (that may not be measurable).  
            IMSegmentation2 routeMoS = routeShape as IMSegmentation2;
            // NaN is the fallback value. A NaN or infinite result makes the check return no gaps.
            double routeMoSMin = routeMoS.Select(mseg => mseg.MMin, double.NaN);
            double routeMoSMax = routeMoS.Select(mseg => mseg.MMax, double.NaN);

            // Add out-of-bounds measure segments as "gaps" for detection
            if (routeMoSMin.IsNaNOrInfinity() || routeMoSMax.IsNaNOrInfinity())
            {
                return gaps;  // Route heavily degraded: skip this check
            }

            // Anything beyond the route's measure range counts as a gap. Example: route 0..100
            // with mTolerance 0.001 gives gaps (MinValue, -0.001) and (100.001, MaxValue), so
            // events ending within tolerance of the route ends are not flagged.
            gaps.Add(new Segment(double.MinValue, routeMoSMin - mTolerance));
            gaps.Add(new Segment(routeMoSMax + mTolerance, double.MaxValue));

            // Add gaps between polyline segments, if there are any, to handle 
            // non-standard LRM geometry (e.g., 0-length segments with measure holes);
            // ignore the multi-part cracks which are handled by a different check
            IGeometryCollection gc = routeShape as IGeometryCollection;
            if (gc == null)
            {
                return gaps;  // Route must have been heavily degraded: skip this check
            }
            // Compares the end of part i with the start of part i+1. A single-part route adds no
            // inner gaps.
            for (int i = 0, count = gc.GeometryCount; i < count - 1; i++)
            {
                var geom1 = gc.Geometry[i] as ICurve;
                var geom2 = gc.Geometry[i + 1] as ICurve;
                if (geom1.IsNullOrEmpty() || geom2.IsNullOrEmpty()) continue;

                // Calc xy delta
                IPoint toPoint1 = geom1.ToPoint;
                IPoint fromPoint2 = geom2.FromPoint;
                double diffX = toPoint1.X - fromPoint2.X;
                double diffY = toPoint1.Y - fromPoint2.Y;
                double toM1 = toPoint1.M;
                double fromM2 = fromPoint2.M;

                // Only valid for endpoints that are split and unmatched, not equal or epsilon equal
                if (diffX * diffX + diffY * diffY <= xyTolerance * xyTolerance) continue;
                if (GenericUtils.IsWithinTolerance(toM1, fromM2, mTolerance)) continue;

                // Add gap between measures
                gaps.Add(new Segment(Math.Min(toM1, fromM2), Math.Max(toM1, fromM2)));
            }
            return gaps;
        }

        /// <summary>
        /// Identifies all events that overlap the route's invalid measure segments, and returns the corresponding locations
        /// </summary>
        /// <param name="events"></param>
        /// <param name="routeGaps"></param>
        /// <param name="fromMeasure"></param>
        /// <param name="toMeasure"></param>
        /// <param name="mTolerance"></param>
        /// <returns></returns>
        private static List<QcMultipointSegment> GetInvalidEvents(IList<QcEventSegment> events,
                                                                  IList<Segment> routeGaps, double? fromMeasure, double? toMeasure,
                                                                  double mTolerance)
        {
            List<QcMultipointSegment> invalidEvents = new List<QcMultipointSegment>();

            foreach (var evt in events)
            {
                // Events lying wholly outside the requested window, with tolerance, are skipped.
                // Example: fromMeasure 10, mTolerance 0.01 skips an event ending at 9.99.
                if (fromMeasure.HasValue && evt.ToM <= fromMeasure.Value - mTolerance) continue;
                if (toMeasure.HasValue && evt.FromM >= toMeasure.Value + mTolerance) continue;
                
                QcMultipointSegment segOut= null;
                foreach (var routeGap in routeGaps)
                {
                    if (!evt.Overlaps(routeGap, mTolerance)) continue;
                    // One output record per event, created on its first overlapping gap, so an
                    // event crossing several gaps collects all its invalid measures in one record.
                    if (segOut == null)
                    {
                        segOut = new QcMultipointSegment(evt.FromM, evt.ToM, evt.EventId);
                        invalidEvents.Add(segOut);
                    }
                    bool intersected = false;
                    if (evt.Intersects(routeGap.FromMeasure))
                    {
                        intersected = true;
                        segOut.AddInvalidMeasure(routeGap.FromMeasure);
                    }
                    if (evt.Intersects(routeGap.ToMeasure))
                    {
                        intersected = true;
                        segOut.AddInvalidMeasure(routeGap.ToMeasure);
                    }
                    if (!intersected) // overlapped, but not intersected so it must be the enclosed by of the two gap measures
                    {
                        segOut.AddInvalidMeasure(routeGap.FromMeasure);
                        segOut.AddInvalidMeasure(routeGap.ToMeasure);
                    }
                }
            }

            return invalidEvents;
        }
        #endregion

        #region Overlap Checks

        /// <summary>
        /// Detects segments of the sorted event list that overlap by at least measure tolerance. Result contains from/to M
        /// of each detected overlap area. Related events are not saved in this structure; this check 
        /// is aimed at finding all possible overlap areas.
        /// </summary>
        /// <param name="eventsOnRoute"></param>
        /// <param name="routeShape"></param>
        /// <param name="fromMeasure"></param>
        /// <param name="toMeasure"></param>
        /// <param name="mTolerance"></param>
        /// <param name="returnGeometry"></param>
        /// <returns></returns>
        public static IList<QcOutputRecord> DetectOverlaps(IList<QcEventSegment> eventsOnRoute, IPolyline routeShape, double? fromMeasure, double? toMeasure, double mTolerance, bool returnGeometry)
        {
            List<Segment> overlaps = GetAllOverlaps(eventsOnRoute, mTolerance);
            // Merging before filtering means each combined overlap area is clipped and reported
            // once.
            ConsolidateOverlaps(overlaps);

            IList<QcOutputRecord> errors = new List<QcOutputRecord>();
            foreach (Segment overlap in overlaps)
            {
                // filter segments by fromMeasure/toMeasure and adjust measures to filter extents
                if (!FilterAndAdjustSegment(overlap, fromMeasure, toMeasure, mTolerance)) continue;

                // Filter segments under the measure tolerance extent
                if (GenericUtils.IsWithinTolerance(overlap.FromMeasure, overlap.ToMeasure, mTolerance)) continue;

                //  Calc error shape (only applies to lines!)
                IPolyline overlapGeometry = routeShape.GetSubcurveBetweenMs(overlap.FromMeasure, overlap.ToMeasure);
                // An empty subcurve drops the record even when returnGeometry is false, because
                // the subcurve is always computed.
                if (overlapGeometry.IsNullOrEmpty()) continue;

                if (!returnGeometry)
                {
                    // Done to minimize overhead associated with geometry attachment and transmittal
                    overlapGeometry = null;
                }

                errors.Add(new QcOutputRecord(QcCheckType.Overlap, null, overlap.FromMeasure, overlap.ToMeasure, overlapGeometry));
            }
            return errors;
        }

        /// <summary>
        /// Creates a list of route segments that correspond to overlaps (by at least measure tolerance) in route events (which must be sorted by their from M first)
        /// </summary>
        /// <param name="events"></param>
        /// <param name="mTolerance"></param>
        /// <returns></returns>
        private static List<Segment> GetAllOverlaps(IList<QcEventSegment> events, double mTolerance)
        {
            var overlaps = new List<Segment>();
            // Iterate through event pairs, starting with 1st and 2nd
            for (int i = 0; i < events.Count - 1; i++)
            {
                QcEventSegment seg1 = events[i];

                // Iterates through all paired events until an event pair is detected that does not overlap
                for (int j = i + 1; j < events.Count; j++)
                {
                    QcEventSegment seg2 = events[j];
                    // Since segments are sorted by start, stop at first non-overlapping event pair
                    if (!seg1.Overlaps(seg2, mTolerance)) break;

                    // Calc overlapping segment within spec tolerance
                    overlaps.Add(new Segment(Math.Max(seg1.FromM, seg2.FromM), Math.Min(seg1.ToM, seg2.ToM)));
                }
            }
            return overlaps;
        }

        /// <summary>
        /// Consolidates overlapping route segments.  If segments consolidate, only the first of them remains in the input list, return with combined measure extents
        /// </summary>
        /// <param name="overlaps"></param>
        private static void ConsolidateOverlaps(List<Segment> overlaps)
        {
            if (overlaps.IsEmpty())
            {
                return;
            }

            // First sort list by from m
            overlaps.Sort();

            // Then condense all overlapping segments within this new structure, leaving behind related event information
            for (int i = 0; i < overlaps.Count - 1; i++)
            {
                Segment seg1 = overlaps[i];
                Segment seg2 = overlaps[i + 1];
                // Strict > means segments that only touch are merged as well. Example: [5,10],
                // [8,10], [8,15] merge into [5,15].
                if (seg2.FromMeasure > seg1.ToMeasure) continue;
                // Combine adjacent overlapping areas and remove redundant layers
                seg1.ToMeasure = Math.Max(seg1.ToMeasure, seg2.ToMeasure);
                overlaps.RemoveAt(i + 1);
                // Steps back so the widened seg1 is compared again with the new next segment.
                i--;
            }
        }
        #endregion

        #region Gaps Checks

        /// <summary>
        /// Check route events for gaps with measure ranges
        /// </summary>
        /// <param name="eventsOnRoute"></param>
        /// <param name="routeShape"></param>
        /// <param name="fromMeasure"></param>
        /// <param name="toMeasure"></param>
        /// <param name="mTolerance"></param>
        /// <param name="returnGeometry"></param>
        /// <returns></returns>
        public static IList<QcOutputRecord> DetectGaps(IList<QcEventSegment> eventsOnRoute, IPolyline routeShape, double? fromMeasure, double? toMeasure, double mTolerance, bool returnGeometry)
        {
            // If the output event geometry uses truncated measures, MMin and MMax are the first and last measurable vertex in the route shape.
            // Otherwise, MMin and MMax are the first and last vertex in the measured route shape (that may not be measurable).  
            IMSegmentation2 routeMoS = routeShape as IMSegmentation2;
            double routeMin = routeMoS.Select(mseg => mseg.MMin, double.NaN);
            double routeMax = routeMoS.Select(mseg => mseg.MMax, double.NaN);
            // Null here means the route was skipped. An empty list means the route was checked and
            // no gaps were found.
            if (routeMin.IsNaNOrInfinity() || routeMax.IsNaNOrInfinity()) return null; //route heavily degraded; skip this check
            // Check for gaps in attribution region
            List<Segment> gaps = new List<Segment> {new Segment(routeMin, routeMax)};
            // GetAllGaps edits the list and its segments in place.
            GetAllGaps(eventsOnRoute, gaps);

            IList<QcOutputRecord> segs = new List<QcOutputRecord>();
            foreach (Segment gap in gaps)
            {
                // filter segments by fromMeasure/toMeasure and adjust measures to filter extents
                if (!FilterAndAdjustSegment(gap, fromMeasure, toMeasure, mTolerance)) continue;

                // Filter segments under the measure tolerance extent
                if (GenericUtils.IsWithinTolerance(gap.FromMeasure, gap.ToMeasure, mTolerance)) continue;

                //  Calc error shape (only works with lines)
                IPolyline gapGeom = routeShape.GetSubcurveBetweenMs(gap.FromMeasure, gap.ToMeasure);
                if (gapGeom.IsNullOrEmpty()) continue;

                if (!returnGeometry)
                {
                    // Done to minimize overhead associated with geometry attachment and transmittal
                    gapGeom = null;
                }
            
                segs.Add(new QcOutputRecord(QcCheckType.Gap, null, gap.FromMeasure, gap.ToMeasure, gapGeom));
            }
            return segs;
        }

        private static void GetAllGaps(IList<QcEventSegment> events, IList<Segment> gaps)
        {
            foreach (var evt in events)
            {
                double eventFrom = evt.FromM;
                double eventTo = evt.ToM;
                for (int i = 0; i < gaps.Count; i++)
                {
                    Segment gap = gaps[i];
                    double gapFrom = gap.FromMeasure;
                    double gapTo = gap.ToMeasure;
                    // An event that only touches a gap at one end point matches no branch and
                    // leaves the gap unchanged.
                    if (eventFrom <= gapFrom && eventTo >= gapTo)
                    {
                        // event spans the gap, remove the gap
                        gaps.RemoveAt(i);
                        // Steps back so the gap that moved into index i is not skipped.
                        i--;
                    }
                    else if (eventFrom >= gapFrom && eventFrom < gapTo && eventTo >= gapTo)
                    {
                        // head portion of the gap is covered
                        gap.ToMeasure = eventFrom;
                    }
                    else if (eventFrom <= gapFrom && eventTo > gapFrom && eventTo <= gapTo)
                    {
                        // tail portion of the gap is covered
                        gap.FromMeasure = eventTo;
                    }
                    else if (eventFrom > gapFrom && eventFrom < gapTo && eventTo > gapFrom && eventTo < gapTo)
                    {
                        // middle portion of the gap is covered
                        gap.FromMeasure = gapFrom;
                        gap.ToMeasure = eventFrom;
                        // Example: gap [0,100] with event [40,60] becomes [0,40] and [60,100].
                        gaps.Insert(i + 1, new Segment(eventTo, gapTo));
                        // Skips the new segment; it starts at this event's end, so this event
                        // cannot cut it further.
                        i++;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns false when the segment lies outside the window by at least mTolerance; otherwise
        /// clips it in place. Example: window 10..50, tolerance 0.01: [5,60] becomes [10,50], and
        /// [49.995,70] is dropped.
        /// </summary>
        private static bool FilterAndAdjustSegment(Segment segment, double? fromMeasure, double? toMeasure, double mTolerance)
        {
            if (fromMeasure.HasValue)
            {
                if (fromMeasure.Value >= segment.ToMeasure - mTolerance)
                {
                    return false;
                }
                if (fromMeasure.Value > segment.FromMeasure)
                {
                    segment.FromMeasure = fromMeasure.Value;
                }
            }

            if (toMeasure.HasValue)
            {
                if (toMeasure.Value <= segment.FromMeasure + mTolerance)
                {
                    return false;
                }
                if (toMeasure.Value < segment.ToMeasure)
                {
                    segment.ToMeasure = toMeasure.Value;
                }
            }

            return true;
        }
    }
}
