/*
 * Describes one concurrent route section found for a location, with its route, measure range, date
 * range, section number and dominance status, and serializes it for a REST response.
 */
using System;
using ESRI.ArcGIS.SOESupport;

namespace ESRI.Solutions.LRSServer.Parameters
{
    class Concurrency
    {
        public string RouteId;  // JSON = routeId
        /// <summary>
        /// Measures start as NaN so an unset value is distinguishable from a real 0.
        /// </summary>
        public double FromMeasure = double.NaN; // JSON = fromMeasure
        public double ToMeasure = double.NaN;   // JSON = toMeasure
        public DateTime? FromDate;  // JSON = fromDate
        public DateTime? ToDate;    // JSON = toDate
        public int SectionId;   // JSON = sectionId
        public bool IsDominant; // JSON = isDominant
        public DominanceError DominanceError;   // JSON = dominanceError

        public JsonObject ToJson()
        {
            JsonObject json = new JsonObject();
            json.AddString(JsonConstants.kRouteId, RouteId);
            json.AddDoubleEx(JsonConstants.kFromMeasure, FromMeasure);
            json.AddDoubleEx(JsonConstants.kToMeasure, ToMeasure);
            json.AddDateEx(JsonConstants.kFromDate, FromDate);
            json.AddDateEx(JsonConstants.kToDate, ToDate);
            json.AddLong(JsonConstants.kSectionId, SectionId);
            json.AddBoolean(JsonConstants.kIsDominant, IsDominant);
            // The dominance error key is written only for a non-OK status, so its absence means no
            // error.
            if (DominanceError != DominanceError.OK)
                json.AddString(JsonConstants.kDominanceError, DominanceError.ToString());
            return json;
        }
    }
}
