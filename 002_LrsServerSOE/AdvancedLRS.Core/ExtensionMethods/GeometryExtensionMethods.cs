using System;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods
{
  /// <summary>
  /// Null-safe and M-aware helpers on ArcObjects geometries.
  /// </summary>
  public static class GeometryExtensionMethods
  {
    public static bool IsNullOrEmpty(this IGeometry geometry)
    {
      return geometry == null || geometry.IsEmpty;
    }

    /// <summary>
    /// True when the geometry carries measures.
    /// </summary>
    public static bool IsMAware(this IGeometry geometry)
    {
      return geometry is IMAware mAware && mAware.MAware;
    }

    /// <summary>
    /// Projects the geometry in place into the spatial reference; nothing happens when the geometry is missing.
    /// </summary>
    public static void ProjectWithBestTransformation(this IGeometry geometry, ISpatialReference spatialReference)
    {
      geometry?.Project(spatialReference);
    }

    /// <summary>
    /// The first point of the polyline at the measure (at the lateral offset), or null when the measure is not on it.
    /// </summary>
    public static IPoint GetFirstPointAtM(this IPolyline polyline, double measure, double lateralOffset = 0)
    {
      if (polyline.IsNullOrEmpty() || !polyline.IsMAware() || measure.IsNaNOrInfinity()) return null;

      IGeometryCollection points = ((IMSegmentation)polyline).GetPointsAtM(measure, lateralOffset);
      if (points == null || points.GeometryCount == 0) return null;
      return points.get_Geometry(0) as IPoint;
    }

    /// <summary>
    /// The part of the polyline between the two measures, or null when there is none.
    /// </summary>
    public static IPolyline GetSubcurveBetweenMs(this IPolyline polyline, double fromMeasure, double toMeasure)
    {
      if (polyline.IsNullOrEmpty() || !polyline.IsMAware() || fromMeasure.IsNaNOrInfinity() || toMeasure.IsNaNOrInfinity()) return null;
      return ((IMSegmentation)polyline).GetSubcurveBetweenMs(fromMeasure, toMeasure) as IPolyline;
    }

    /// <summary>
    /// The part of the polyline between the two measures, with the locating error of the request:
    /// a measure beyond the route's measure range (by more than the tolerance) is a partial match for that end,
    /// and a range that the route does not cover at all is not found (the result is then null).
    /// A measure within the tolerance of the route's range is taken as its end.
    /// </summary>
    public static IPolyline GetSubcurveBetweenMsWithLocError(this IPolyline polyline, double fromMeasure, double toMeasure,
      double mTolerance, out LocatingError locError)
    {
      locError = LocatingError.StationOrMeasureNotFound;
      if (polyline.IsNullOrEmpty() || !polyline.IsMAware() || fromMeasure.IsNaNOrInfinity() || toMeasure.IsNaNOrInfinity())
        return null;

      if (mTolerance.IsNaNOrInfinity() || mTolerance < 0) mTolerance = 0;

      var mSegmentation = (IMSegmentation)polyline;
      double mMin = mSegmentation.MMin, mMax = mSegmentation.MMax;
      if (mMin.IsNaNOrInfinity() || mMax.IsNaNOrInfinity()) return null;

      bool fromOff = fromMeasure < mMin - mTolerance || fromMeasure > mMax + mTolerance;
      bool toOff = toMeasure < mMin - mTolerance || toMeasure > mMax + mTolerance;

      double low = Math.Max(Math.Min(fromMeasure, toMeasure), mMin);
      double high = Math.Min(Math.Max(fromMeasure, toMeasure), mMax);
      if (low > high + mTolerance) return null;   // the range misses the route
      if (low > high) low = high;

      double from = fromMeasure <= toMeasure ? low : high;
      double to = fromMeasure <= toMeasure ? high : low;

      var subcurve = polyline.GetSubcurveBetweenMs(from, to);
      if (subcurve.IsNullOrEmpty()) return null;

      locError = fromOff && toOff ? LocatingError.FromToPartialMatch
        : fromOff ? LocatingError.FromPartialMatch
        : toOff ? LocatingError.ToPartialMatch
        : LocatingError.NoError;
      return subcurve;
    }

    /// <summary>
    /// The point of the polyline nearest to the point, with its measure (and Z) interpolated; null for missing input.
    /// </summary>
    public static IPoint QueryClosestPoint(this IPolyline polyline, IPoint point)
    {
      if (polyline.IsNullOrEmpty() || point.IsNullOrEmpty()) return null;

      IPoint outPoint = new PointClass();
      double distanceAlong = 0, distanceFrom = 0;
      bool rightSide = false;
      polyline.QueryPointAndDistance(esriSegmentExtension.esriNoExtension, point, false, outPoint,
        ref distanceAlong, ref distanceFrom, ref rightSide);
      return outPoint;
    }

  }
}
