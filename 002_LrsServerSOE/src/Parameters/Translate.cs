/*
 * Parses route locations to translate from a request JSON item and builds the JSON returned for
 * each of them. TranslateInputLocation validates one item: a route id is required, a to-route id
 * is read only for station series networks, and any measure key present must parse as a number,
 * otherwise a 400 RestException naming the parameter and the one-based item number is thrown.
 * TranslateResultLocation copies the input values and collects TranslatedLocation entries, one per
 * target network layer. Both output types omit any measure that is null, NaN or infinite, so
 * clients see only usable values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Properties;

namespace ESRI.Solutions.LRSServer.Parameters
{
    class TranslateInputLocation
    {
        /// <summary>
        /// JSON key names shared by the parsing code and the error messages, so a reported property
        /// name always matches the key that was read.
        /// </summary>
        const string _routeIdProperty = JsonConstants.kRouteId;
        const string _toRouteIdProperty = JsonConstants.kToRouteId;
        const string _measureProperty = JsonConstants.kMeasure;
        const string _fromMeasureProperty = JsonConstants.kFromMeasure;
        const string _toMeasureProperty = JsonConstants.kToMeasure;

        /// <summary>
        /// Has the <c>Measure</c> property, and it isn't NaN or infinite (which can't be
        /// evaluated in arithmetic expressions anyway).
        /// </summary>
        public bool HasMeasure
        {
            get { return Measure.HasValue && !Measure.Value.IsNaNOrInfinity(); }
        }

        /// <summary>
        /// Has the <c>FromMeasure</c> property, and it isn't NaN or infinite (which can't be
        /// evaluated in arithmetic expressions anyway).
        /// </summary>
        public bool HasFromMeasure
        {
            get { return FromMeasure.HasValue && !FromMeasure.Value.IsNaNOrInfinity(); }
        }

        /// <summary>
        /// Has the <c>ToMeasure</c> property, and it isn't NaN or infinite (which can't be
        /// evaluated in arithmetic expressions anyway).
        /// </summary>
        public bool HasToMeasure
        {
            get { return ToMeasure.HasValue && !ToMeasure.Value.IsNaNOrInfinity(); }
        }

        /// <summary>
        /// Required when built from JSON; the parameterless constructor leaves it and every other
        /// field null.
        /// </summary>
        public string RouteId;
        public string ToRouteId;
        public double? Measure;
        public double? FromMeasure;
        public double? ToMeasure;

        public TranslateInputLocation() { }

        /// <summary>
        /// itemIndex is zero-based and containingParamName is used only in error messages.
        /// isStationSeriesNetwork decides whether toRouteId is read at all.
        /// </summary>
        public TranslateInputLocation(JsonObject json, string containingParamName, int itemIndex,
                                      bool isStationSeriesNetwork)
        {
            // RouteId is required
            JsonUtil.TryGetStringEx(json, _routeIdProperty, out RouteId);
            // Missing and empty route ids are rejected alike. For itemIndex 0 the message refers
            // to item 1.
            if (String.IsNullOrEmpty(RouteId))
                throw new RestException(400,
                    String.Format(Resources.InvalidParameter, containingParamName),
                    String.Format(Resources.InvalidItemProperty, itemIndex + 1, _routeIdProperty));

            // ToRouteId only applies to a station series network
            if (isStationSeriesNetwork)
                JsonUtil.TryGetStringEx(json, _toRouteIdProperty, out ToRouteId);
            
            // Each measure key is optional, but once present it must parse to a non-null double. A
            // value that fails to parse throws instead of being silently ignored.
            if (json.Exists(_measureProperty) &&
                    (!json.TryGetAsDouble(_measureProperty, out this.Measure) || !this.Measure.HasValue))
                throw new RestException(400,
                    String.Format(Resources.InvalidParameter, containingParamName),
                    String.Format(Resources.InvalidItemProperty, itemIndex + 1, _measureProperty));

            if (json.Exists(_fromMeasureProperty) &&
                    (!json.TryGetAsDouble(_fromMeasureProperty, out this.FromMeasure) || !this.FromMeasure.HasValue))
                throw new RestException(400,
                    String.Format(Resources.InvalidParameter, containingParamName),
                    String.Format(Resources.InvalidItemProperty, itemIndex + 1, _fromMeasureProperty));

            if (json.Exists(_toMeasureProperty) &&
                    (!json.TryGetAsDouble(_toMeasureProperty, out this.ToMeasure) || !this.ToMeasure.HasValue))
                throw new RestException(400,
                    String.Format(Resources.InvalidParameter, containingParamName),
                    String.Format(Resources.InvalidItemProperty, itemIndex + 1, _toMeasureProperty));
        }
    }

    /// <summary>
    /// Echoes one input location and holds its translations. The input measures are kept as given,
    /// and ToJson filters out non-finite ones.
    /// </summary>
    class TranslateResultLocation
    {
        public string RouteId;
        public string ToRouteId;
        public double? Measure;
        public double? FromMeasure;
        public double? ToMeasure;
        /// <summary>
        /// Starts empty; ToJson serializes whatever entries have been added, giving an empty array
        /// if none.
        /// </summary>
        public readonly List<TranslatedLocation> TranslatedLocations = new List<TranslatedLocation>();

        /// <summary>
        /// With no input, all location fields stay null and only the translations list is usable.
        /// </summary>
        public TranslateResultLocation(TranslateInputLocation inputLoc = null) 
        {
            if (inputLoc != null)
            {
                this.RouteId = inputLoc.RouteId;
                this.ToRouteId = inputLoc.ToRouteId;
                this.Measure = inputLoc.Measure;
                this.FromMeasure = inputLoc.FromMeasure;
                this.ToMeasure = inputLoc.ToMeasure;
            }
        }

        public JsonObject ToJson()
        {
            var json = new JsonObject();
            json.AddString(JsonConstants.kRouteId, RouteId);
            // The to-route id is left out when null or empty, which is the normal case outside
            // station series networks.
            json.AddStringIfNotEmpty(JsonConstants.kToRouteId, ToRouteId);
            // Same finiteness test as HasMeasure, so a NaN measure accepted by the parser is
            // echoed back as a missing key.
            if (Measure.HasValue && !Measure.Value.IsNaNOrInfinity())
                json.AddDoubleEx(JsonConstants.kMeasure, Measure);
            if (FromMeasure.HasValue && !FromMeasure.Value.IsNaNOrInfinity())
                json.AddDoubleEx(JsonConstants.kFromMeasure, FromMeasure);
            if (ToMeasure.HasValue && !ToMeasure.Value.IsNaNOrInfinity())
                json.AddDoubleEx(JsonConstants.kToMeasure, ToMeasure);
            json.AddArray(JsonConstants.kTranslatedLocations,
                          this.TranslatedLocations.Select(item => item.ToJson()).ToArray());
            return json;
        }
    }
    /// <summary>
    /// One translated position on a target network layer, identified by that layer's id.
    /// </summary>
    class TranslatedLocation
    {
        public int NetworkLayerId;
        public string RouteId;
        public double? Measure;
        public double? FromMeasure;
        public double? ToMeasure;

        public JsonObject ToJson()
        {
            var json = new JsonObject();
            json.AddLong(JsonConstants.kNetworkLayerId, NetworkLayerId);
            json.AddString(JsonConstants.kRouteId, RouteId);
            // Each measure is written only when set and finite, so a point result carries measure
            // while a linear one carries from and to.
            if (Measure.HasValue && !Measure.Value.IsNaNOrInfinity())
                json.AddDoubleEx(JsonConstants.kMeasure, Measure);
            if (FromMeasure.HasValue && !FromMeasure.Value.IsNaNOrInfinity())
                json.AddDoubleEx(JsonConstants.kFromMeasure, FromMeasure);
            if (ToMeasure.HasValue && !ToMeasure.Value.IsNaNOrInfinity())
                json.AddDoubleEx(JsonConstants.kToMeasure, ToMeasure);
            return json;
        }
    }
}
