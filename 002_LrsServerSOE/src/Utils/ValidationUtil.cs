using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Properties;

namespace ESRI.Solutions.LRSServer.Utils
{
    /// <summary>
    /// Reads and validates the parameters of a REST request; an invalid parameter raises a 400 RestException.
    /// </summary>
    internal static class ValidationUtil
    {
        private static RestException InvalidParameter(string paramName)
        {
            return new RestException(400, string.Format(Resources.InvalidParameter, paramName));
        }

        /// <summary>
        /// A null object, an absent key and an explicit JSON null all count as missing.
        /// </summary>
        private static bool IsMissing(JsonObject json, string paramName)
        {
            return json == null || !json.Exists(paramName) || json.IsNull(paramName);
        }

        private delegate bool TryGet<T>(string paramName, out T value);

        /// <summary>
        /// The parameter as tryGet reads it; <paramref name="missingValue"/> when it is missing. A value that tryGet
        /// cannot read (or reads as null) is invalid.
        /// </summary>
        private static T Get<T>(JsonObject json, string paramName, TryGet<T> tryGet, T missingValue)
        {
            if (IsMissing(json, paramName))
                return missingValue;

            T value;
            if (!tryGet(paramName, out value) || value == null)
                throw InvalidParameter(paramName);
            return value;
        }

        /// <summary>
        /// The network layer of the request's networkLayers/{id} resource.
        /// </summary>
        public static NetworkLayerInfo GetCurrentNetworkLayer(this LrsRestContext context)
        {
            return GetCurrentLayer(context.CurrentNetworkLayerIndex, context.MapInfo.FindNetworkLayer, Resources.LayerIdNotNetworkLayer);
        }

        /// <summary>
        /// The event layer of the request's eventLayers/{id} resource.
        /// </summary>
        public static EventLayerInfo GetCurrentEventLayer(this LrsRestContext context)
        {
            return GetCurrentLayer(context.CurrentEventLayerIndex, context.MapInfo.FindEventLayer, Resources.EventLayerIdNotFound);
        }

        private static T GetCurrentLayer<T>(int? layerId, Func<int, T> findLayer, string notFoundFormat) where T : class
        {
            if (!layerId.HasValue)
                throw new RestException(400, Resources.LayerNotFound);
            // A given id that matches no layer of the requested kind is reported with the id in
            // the message.
            return findLayer(layerId.Value) ?? throw new RestException(400, string.Format(notFoundFormat, layerId.Value));
        }

        /// <summary>
        /// The LRS named by the lrsId parameter.
        /// </summary>
        public static LrsInfo GetLrsId(MapInfo mapInfo, JsonObject json, string paramName)
        {
            string lrsId = GetString(json, paramName);
            // Ids compare case-sensitively; an id matching no LRS is an invalid parameter.
            LrsInfo lrsInfo = mapInfo.LrsInfos.FirstOrDefault(info => info.Id == lrsId);
            if (lrsInfo == null)
                throw InvalidParameter(paramName);
            return lrsInfo;
        }

        /// <summary>
        /// A string parameter (numbers and booleans are given as text), or null when missing.
        /// </summary>
        public static string GetString(this JsonObject json, string paramName)
        {
            return Get(json, paramName, (string name, out string value) => json.TryGetStringEx(name, out value), null);
        }

        public static bool GetBoolean(this JsonObject json, string paramName, bool defaultValue)
        {
            // Value cannot throw: a missing parameter yields defaultValue and a null read is
            // rejected inside Get.
            return Get<bool?>(json, paramName, json.TryGetAsBoolean, defaultValue).Value;
        }

        /// <summary>
        /// A number parameter, or null when missing.
        /// </summary>
        public static double? GetDouble(this JsonObject json, string paramName)
        {
            return Get<double?>(json, paramName, json.TryGetAsDouble, null);
        }

        /// <summary>
        /// The search tolerance given by the parameter, else the XY tolerance of the spatial reference.
        /// </summary>
        public static double GetXYTolerance(ISpatialReference spatialReference, JsonObject json, string paramName)
        {
            double? tolerance = GetDouble(json, paramName);
            // A missing tolerance is null, and null < 0 is false, so only a given negative value
            // fails here.
            if (tolerance < 0)
                throw new RestException(400, string.Format(Resources.ParameterMustBeNonNegative, paramName));

            double xyTolerance = tolerance ?? spatialReference.GetXYTolerance();
            // NaN, whether given or from the spatial reference, becomes 0.
            return double.IsNaN(xyTolerance) ? 0 : xyTolerance;
        }

        /// <summary>
        /// The temporal view date parameter (epoch milliseconds); the current time when missing.
        /// </summary>
        public static DateTime GetTemporalViewDate(this JsonObject json, string paramName)
        {
            // DateTime.Now is local time.
            return GetDate(json, paramName) ?? DateTime.Now;
        }

        /// <summary>
        /// A date parameter (epoch milliseconds), or null when missing.
        /// </summary>
        public static DateTime? GetDate(this JsonObject json, string paramName)
        {
            return Get<DateTime?>(json, paramName, json.TryGetAsDate, null);
        }

        /// <summary>
        /// The spatial reference parameter (a wkid or a spatial reference object), or null when missing.
        /// </summary>
        public static ISpatialReference GetSpatialReference(this JsonObject json, string paramName)
        {
            return Get<ISpatialReference>(json, paramName, json.TryGetSpatialReference, null);
        }

        /// <summary>
        /// The items of a JSON array parameter, each a JSON object; an empty list when missing and not required.
        /// </summary>
        public static IList<JsonObject> GetJsonObjectArray(this JsonObject json, string paramName, bool required)
        {
            var result = new List<JsonObject>();
            object[] items = GetArray(json, paramName, required);
            // A required but empty array passes here, unlike GetIntArray and GetStringArray.
            if (items == null)
                return result;

            foreach (object obj in items)
            {
                var item = obj as JsonObject;
                if (item == null)
                    throw InvalidParameter(paramName);
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// The items of an integer array parameter, optionally without duplicates.
        /// </summary>
        public static IList<int> GetIntArray(this JsonObject json, string paramName, bool required, bool distinct)
        {
            var result = new List<int>();
            object[] items = GetArray(json, paramName, required);
            if (items == null)
                return result;

            foreach (object item in items)
            {
                int value;
                // Items go through invariant text before parsing, so 3.0 ("3") and "3" are
                // accepted while 3.5 is invalid.
                if (item == null || !int.TryParse(Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture), out value))
                    throw InvalidParameter(paramName);
                // With distinct, the first occurrence keeps its place and later copies are
                // dropped.
                if (!distinct || !result.Contains(value))
                    result.Add(value);
            }
            if (required && result.Count == 0)
                throw InvalidParameter(paramName);
            return result;
        }

        /// <summary>
        /// The items of a string array parameter (numbers are given as text), optionally allowing empty items
        /// and without duplicates.
        /// </summary>
        public static IList<string> GetStringArray(this JsonObject json, string paramName, bool required, bool allowEmptyItems, bool distinct)
        {
            var result = new List<string>();
            object[] items = GetArray(json, paramName, required);
            if (items == null)
                return result;

            foreach (object item in items)
            {
                // With allowEmptyItems, a null item stays in the list as null.
                string value = item == null ? null : Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(value) && !allowEmptyItems)
                    throw InvalidParameter(paramName);
                if (!distinct || !result.Contains(value))
                    result.Add(value);
            }
            if (required && result.Count == 0)
                throw InvalidParameter(paramName);
            return result;
        }

        private static object[] GetArray(JsonObject json, string paramName, bool required)
        {
            // Checked before Get, which would otherwise return null for a missing parameter.
            if (required && IsMissing(json, paramName))
                throw InvalidParameter(paramName);
            return Get<object[]>(json, paramName, json.TryGetArray, null);
        }

        /// <summary>
        /// The workspace of the version named by the parameter, or null when the parameter is missing.
        /// </summary>
        public static IWorkspace GetGdbVersion(this IWorkspace workspace, JsonObject json, string paramName = "gdbVersion")
        {
            string versionName = GetString(json, paramName);
            // An empty name is treated like a missing one.
            if (string.IsNullOrEmpty(versionName))
                return null;
            return LrsLayerUtil.GetVersionedWorkspace(workspace, versionName, paramName);
        }

        /// <summary>
        /// The version named by the parameter; null when it is missing and not required.
        /// </summary>
        public static IVersion GetVersion(IWorkspace workspace, JsonObject json, string paramName, bool required = false)
        {
            string versionName = GetString(json, paramName);
            if (string.IsNullOrEmpty(versionName))
            {
                // When required, a missing or empty name is invalid.
                if (required)
                    throw InvalidParameter(paramName);
                return null;
            }
            return (IVersion)LrsLayerUtil.GetVersionedWorkspace(workspace, versionName, paramName);
        }
    }
}
