using ESRI.ArcGIS.Geometry;

namespace ESRI.Solutions.LRSServer.Extensions
{
    internal static class GeometryExtensions
    {
        /// <summary>
        /// The smallest and largest measure of an M-aware geometry; NaN when it is null, empty or has no measures.
        /// </summary>
        public static void GetMinMaxMeasures(this IGeometry geometry, out double minMeasure, out double maxMeasure)
        {
            minMeasure = double.NaN;
            maxMeasure = double.NaN;

            var mAware = geometry as IMAware;
            var segmentation = geometry as IMSegmentation;
            // An "as" cast on a null geometry yields null, so the casts above run before this
            // check without throwing.
            if (geometry == null || geometry.IsEmpty || mAware == null || !mAware.MAware || segmentation == null)
                return;

            minMeasure = segmentation.MMin;
            maxMeasure = segmentation.MMax;
        }
    }
}
