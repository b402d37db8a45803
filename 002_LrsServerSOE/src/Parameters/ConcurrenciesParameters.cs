/*
 * Reads one route location from a JSON request item and carries it into a result object that
 * collects concurrencies and writes them back out as JSON. ConcurrenciesInputLocation requires a
 * non-empty routeId. Its fromMeasure and toMeasure are optional, but each one that is present must
 * read as a number, or a 400 RestException is thrown naming the containing parameter and the item.
 * ConcurrenciesResultLocation copies the route and measures from an input location, gathers
 * Concurrency items, and leaves out of its JSON any measure that is missing or that
 * IsNaNOrInfinity flags.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class ConcurrenciesInputLocation
    {
        public string RouteId;
        public double? FromMeasure;
        public double? ToMeasure;

        private const string _routeIdProperty = "routeId";
        private const string _fromMeasureProperty = "fromMeasure";
        private const string _toMeasureProperty = "toMeasure";

        /// <summary>
        /// True only when FromMeasure has a value and IsNaNOrInfinity reports false for it, so a
        /// parsed but non-finite number counts as absent.
        /// </summary>
        public bool HasFromMeasure
        {
            get { return FromMeasure.HasValue && !FromMeasure.Value.IsNaNOrInfinity(); }
        }

        public bool HasToMeasure
        {
            get { return ToMeasure.HasValue && !ToMeasure.Value.IsNaNOrInfinity(); }
        }

        public ConcurrenciesInputLocation() { }

        /// <summary>
        /// containingParamName and itemIndex are used only to build error messages. The item index
        /// is shown as itemIndex + 1, so the first array element is reported as item 1.
        /// </summary>
        public ConcurrenciesInputLocation(JsonObject json, string containingParamName, int itemIndex)
        {
            JsonUtil.TryGetStringEx(json, _routeIdProperty, out RouteId, null);
            // Both a missing routeId and an empty string are rejected here.
            if (string.IsNullOrEmpty(RouteId))
            {
                throw new RestException((int)HttpStatusCode.BadRequest,
                    string.Format(Properties.Resources.InvalidParameter, containingParamName),
                    string.Format(Properties.Resources.InvalidItemProperty, itemIndex + 1, _routeIdProperty));
            }

            // A missing property leaves FromMeasure null. A property that is present but does not
            // read as a double, or reads as null, is rejected instead of being ignored.
            if (json.Exists(_fromMeasureProperty))
            {
                if (!json.TryGetAsDouble(_fromMeasureProperty, out FromMeasure) || FromMeasure == null)
                {
                    throw new RestException((int)HttpStatusCode.BadRequest,
                        string.Format(Properties.Resources.InvalidParameter, containingParamName),
                        string.Format(Properties.Resources.InvalidItemProperty, itemIndex + 1, _fromMeasureProperty));
                }
            }

            if (json.Exists(_toMeasureProperty))
            {
                if (!json.TryGetAsDouble(_toMeasureProperty, out ToMeasure) || ToMeasure == null)
                {
                    throw new RestException((int)HttpStatusCode.BadRequest,
                        string.Format(Properties.Resources.InvalidParameter, containingParamName),
                        string.Format(Properties.Resources.InvalidItemProperty, itemIndex + 1, _toMeasureProperty));
                }
            }
        }
    }

    internal class ConcurrenciesResultLocation
    {
        public string RouteId;
        public double? FromMeasure;
        public double? ToMeasure;
        public readonly List<Concurrency> Concurrencies = new List<Concurrency>();

        public bool HasFromMeasure
        {
            get { return FromMeasure.HasValue && !FromMeasure.Value.IsNaNOrInfinity(); }
        }

        public bool HasToMeasure
        {
            get { return ToMeasure.HasValue && !ToMeasure.Value.IsNaNOrInfinity(); }
        }

        /// <summary>
        /// With no input location every field stays null and Concurrencies starts empty, ready to
        /// be filled by the caller before ToJson.
        /// </summary>
        public ConcurrenciesResultLocation(ConcurrenciesInputLocation inputLoc = null)
        {
            if (inputLoc != null)
            {
                RouteId = inputLoc.RouteId;
                FromMeasure = inputLoc.FromMeasure;
                ToMeasure = inputLoc.ToMeasure;
            }
        }

        public JsonObject ToJson()
        {
            var result = new JsonObject();
            result.AddString("routeId", RouteId);

            // A non-finite or missing measure is left out of the output rather than written.
            if (HasFromMeasure)
                JsonUtil.AddDoubleEx(result, "fromMeasure", FromMeasure);

            if (HasToMeasure)
                JsonUtil.AddDoubleEx(result, "toMeasure", ToMeasure);

            // The concurrencies array is always written, even when the list is empty.
            result.AddArray("concurrencies", Concurrencies.Select(item => item.ToJson()).ToArray());

            return result;
        }
    }
}
