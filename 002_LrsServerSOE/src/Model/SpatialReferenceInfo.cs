/*
 * Captures a spatial reference's JSON form and its XY and M resolutions and tolerances once, at
 * construction, and later merges those numbers into a copy of that JSON.
 */
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;

namespace ESRI.Solutions.LRSServer.Model
{
    /// <summary>
    /// Convenience class for creating SR JSON object that includes resolution and tolerances.
    /// </summary>
    internal class SpatialReferenceInfo
    {
        public SpatialReferenceInfo(ISpatialReference sr)
        {
            // With a null reference every value stays null and ToJson starts from an empty object.
            if (sr != null)
            {
                _srJson = JsonBuilder.ToJson(sr);
                var resolution = sr as ISpatialReferenceResolution;
                var tolerance = sr as ISpatialReferenceTolerance;

                if (resolution != null)
                {
                    XYResolution = resolution.get_XYResolution(false);
                    MResolution = resolution.MResolution;
                }
                // A tolerance whose validity is flagged as NaN is skipped, so the property stays
                // null instead of holding a meaningless number.
                if (tolerance != null && tolerance.MToleranceValid != esriSRToleranceEnum.esriSRToleranceIsNaN)
                {
                    MTolerance = tolerance.MTolerance;                    
                }
                if (tolerance != null && tolerance.XYToleranceValid != esriSRToleranceEnum.esriSRToleranceIsNaN)
                {
                    XYTolerance = tolerance.XYTolerance;                    
                }
            }
        }

        private readonly JsonObject _srJson;
        public double? XYResolution;
        public double? XYTolerance;

        public double? MResolution;
        public double? MTolerance;

        public JsonObject ToJson()
        {
            // The stored JSON is copied by serializing and reparsing it, so the keys added below
            // never change _srJson and each call starts from the same content.
            var srInfo = _srJson != null ? new JsonObject(_srJson.ToJson()) : new JsonObject();
            JsonUtil.AddDoubleEx(srInfo, "xyResolution", XYResolution);
            JsonUtil.AddDoubleEx(srInfo, "xyTolerance", XYTolerance);
            JsonUtil.AddDoubleEx(srInfo, "mResolution", MResolution);
            JsonUtil.AddDoubleEx(srInfo, "mTolerance", MTolerance);
            return srInfo;
        }
    }
}
