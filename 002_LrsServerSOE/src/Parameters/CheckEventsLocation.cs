/*
 * Parses and validates one route location from the locations array of a check-events request. The
 * JSON constructor requires a route id and reads a to-route id only for station series networks.
 * It rejects a fromMeasure or toMeasure that is present but not numeric. The parameterless
 * constructor lets callers build locations directly from plain route ids.
 */
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.LRSServer.Properties;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class CheckEventsLocation
    {
        public string RouteId;
        public string ToRouteId;
        public double? FromMeasure;
        public double? ToMeasure;

        private const string _routeIdProperty = "routeId";
        private const string _toRouteIdProperty = "toRouteId";
        private const string _fromMeasureProperty = "fromMeasure";
        private const string _toMeasureProperty = "toMeasure";

        public CheckEventsLocation() { }

        public CheckEventsLocation(JsonObject json, string containingParamName, int itemIndex, bool isStationSeriesNetwork)
        {
            JsonUtil.TryGetStringEx(json, _routeIdProperty, out RouteId);
            // A missing or empty route id fails with status 400. The detail message uses itemIndex
            // + 1, so the first array item is reported as item 1.
            if (string.IsNullOrEmpty(RouteId))
                throw new RestException(400, string.Format(Resources.InvalidParameter, containingParamName), string.Format(Resources.InvalidItemProperty, itemIndex + 1, _routeIdProperty));

            if (isStationSeriesNetwork)
                JsonUtil.TryGetStringEx(json, _toRouteIdProperty, out ToRouteId);

            if (json.Exists(_fromMeasureProperty))
            {
                // A measure that exists but does not parse as a double, or parses to null, is
                // rejected. An absent measure stays null and is not an error.
                if (!json.TryGetAsDouble(_fromMeasureProperty, out FromMeasure) || FromMeasure == null)
                    throw new RestException(400, string.Format(Resources.InvalidParameter, containingParamName), string.Format(Resources.InvalidItemProperty, itemIndex + 1, _fromMeasureProperty));
            }

            if (json.Exists(_toMeasureProperty))
            {
                if (!json.TryGetAsDouble(_toMeasureProperty, out ToMeasure) || ToMeasure == null)
                    throw new RestException(400, string.Format(Resources.InvalidParameter, containingParamName), string.Format(Resources.InvalidItemProperty, itemIndex + 1, _toMeasureProperty));
            }
        }

        public bool IsSingleRouteLocation()
        {
            // A location stays on one route when it names no to-route or names the same route
            // again. For example, RouteId "A" with ToRouteId null or "A" is a single-route
            // location.
            return string.IsNullOrEmpty(this.ToRouteId) || this.RouteId == this.ToRouteId;
        }
    }
}
