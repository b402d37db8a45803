using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.ArcGIS.Geometry;

namespace ESRI.Solutions.LRSServer.Utils
{
    internal static class  SpatialReferenceUtil
    {
        /// <summary>
        /// For the given tolerance value and spatial reference, return a valid tolerance value to use for comparing x,y coordinate values.
        /// If the tolerance value was not given and XY Tolerance info is not available, use a hard-coded value.
        /// </summary>
        public static double GetXYTolerance(ISpatialReference inputSpatialReference, double? tolerance = null)
        {
            // A NaN or infinite tolerance counts as not given, so the spatial reference is used
            // instead.
            if (tolerance == null || tolerance.Value.IsNaNOrInfinity())
            {
                // Stays 0 when the spatial reference has no valid XY tolerance.
                tolerance = 0d;
                ISpatialReferenceTolerance spatTolerance = inputSpatialReference as ISpatialReferenceTolerance;
                if ((spatTolerance != null) &&
                    (spatTolerance.XYToleranceValid == esriSRToleranceEnum.esriSRToleranceOK))
                {
                    // Five times the XY tolerance, e.g. 0.001 gives 0.005.
                    tolerance = spatTolerance.XYTolerance * 5;
                }
            }
            // The result is never negative, e.g. -2 becomes 2.
            if (tolerance < 0)
            {
                tolerance = -tolerance;
            }

            return tolerance.Value;
        }
    }
}
