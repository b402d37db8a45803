/*
 * Finds the measure of a point against a polyline, preferring the point's own finite M value.
 */
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ExtensionMethods = ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;


namespace ESRI.Solutions.LRSServer
{
	internal static class MeasureUtil
	{
		public static double? GetMeasure(this IPoint atPoint, IPolyline onLine)
		{
			if (atPoint.IsNullOrEmpty())
				return null;

			if (!atPoint.M.IsNaNOrInfinity())
				return atPoint.M;

			// Measures not embedded into point, assume it's the closest point on the line
			var closestOnLine = onLine.QueryClosestPoint(atPoint);
			// Otherwise uses the M of the line's nearest point; returns null when neither value is
			// finite.
			if (!closestOnLine.IsNullOrEmpty() && !closestOnLine.M.IsNaNOrInfinity())
				return closestOnLine.M;

			return null;
		}
	}
}
