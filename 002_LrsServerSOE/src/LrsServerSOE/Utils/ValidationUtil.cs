using System;
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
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

        private static bool IsMissing(JsonObject json, string paramName)
        {
            return json == null || !json.Exists(paramName) || json.IsNull(paramName);
        }

        /// <summary>
        /// The network layer of the request's networkLayers/{id} resource.
        /// </summary>
        public static NetworkLayerInfo GetCurrentNetworkLayer(this LrsRestContext context)
        {
            int? layerId = context.CurrentNetworkLayerIndex;
            NetworkLayerInfo layer = layerId.HasValue ? context.MapInfo.FindNetworkLayer(layerId.Value) : null;
            if (layer == null)
            {
                if (layerId.HasValue)
                    throw new RestException(400, string.Format(Resources.LayerIdNotNetworkLayer, layerId.Value));
                throw new RestException(400, Resources.LayerNotFound);
            }
            return layer;
        }

        /// <summary>
        /// The event layer of the request's eventLayers/{id} resource.
        /// </summary>
        public static EventLayerInfo GetCurrentEventLayer(this LrsRestContext context)
        {
            int? layerId = context.CurrentEventLayerIndex;
            EventLayerInfo layer = layerId.HasValue ? context.MapInfo.FindEventLayer(layerId.Value) : null;
            if (layer == null)
            {
                if (layerId.HasValue)
                    throw new RestException(400, string.Format(Resources.EventLayerIdNotFound, layerId.Value));
                throw new RestException(400, Resources.LayerNotFound);
            }
            return layer;
        }

        /// <summary>
        /// The LRS named by the lrsId parameter; when it is missing and the service holds a single LRS, that one.
        /// </summary>
        public static LrsInfo GetLrsId(MapInfo mapInfo, JsonObject json, string paramName)
        {
            string lrsId = GetString(json, paramName);
            if (string.IsNullOrEmpty(lrsId))
            {
                if (mapInfo.LrsInfos.Count == 1)
                    return mapInfo.LrsInfos[0];
                throw InvalidParameter(paramName);
            }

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
            if (IsMissing(json, paramName))
                return null;

            string value;
            if (!json.TryGetStringEx(paramName, out value))
                throw InvalidParameter(paramName);
            return value;
        }

        public static bool GetBoolean(this JsonObject json, string paramName, bool defaultValue)
        {
            if (IsMissing(json, paramName))
                return defaultValue;

            bool? value;
            if (json.TryGetAsBoolean(paramName, out value) && value.HasValue)
                return value.Value;

            string text;
            if (json.TryGetString(paramName, out text))
            {
                bool parsed;
                if (string.IsNullOrEmpty(text))
                    return defaultValue;
                if (bool.TryParse(text, out parsed))
                    return parsed;
            }
            throw InvalidParameter(paramName);
        }

        /// <summary>
        /// A number parameter, or null when missing.
        /// </summary>
        public static double? GetDouble(this JsonObject json, string paramName)
        {
            if (IsMissing(json, paramName))
                return null;

            double? value;
            if (json.TryGetAsDouble(paramName, out value) && value.HasValue)
                return value;

            string text;
            double parsed;
            if (json.TryGetString(paramName, out text) &&
                double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                return parsed;

            throw InvalidParameter(paramName);
        }

        /// <summary>
        /// The search tolerance given by the parameter, else the XY tolerance of the spatial reference.
        /// </summary>
        public static double GetXYTolerance(ISpatialReference spatialReference, JsonObject json, string paramName)
        {
            double? tolerance = GetDouble(json, paramName);
            if (tolerance.HasValue)
            {
                if (double.IsNaN(tolerance.Value) || double.IsInfinity(tolerance.Value) || tolerance.Value < 0)
                    throw new RestException(400, string.Format(Resources.ParameterMustBeNonNegative, paramName));
                return tolerance.Value;
            }

            var srTolerance = spatialReference as ISpatialReferenceTolerance;
            if (srTolerance != null && !double.IsNaN(srTolerance.XYTolerance))
                return srTolerance.XYTolerance;
            return 0;
        }

        /// <summary>
        /// The temporal view date parameter (epoch milliseconds); the current time when missing.
        /// </summary>
        public static DateTime GetTemporalViewDate(this JsonObject json, string paramName)
        {
            if (IsMissing(json, paramName))
                return DateTime.Now;

            DateTime? date;
            if (json.TryGetAsDate(paramName, out date) && date.HasValue)
                return date.Value;

            string text;
            if (json.TryGetString(paramName, out text) && string.Equals(text, "now", StringComparison.OrdinalIgnoreCase))
                return DateTime.Now;

            throw InvalidParameter(paramName);
        }

        /// <summary>
        /// The spatial reference parameter (a wkid or a spatial reference object), or null when missing.
        /// </summary>
        public static ISpatialReference GetSpatialReference(this JsonObject json, string paramName)
        {
            if (IsMissing(json, paramName))
                return null;

            ISpatialReference spatialReference;
            if (!json.TryGetSpatialReference(paramName, out spatialReference))
                throw InvalidParameter(paramName);
            return spatialReference;
        }

        /// <summary>
        /// The items of a JSON array parameter, each a JSON object; an empty list when missing and not required.
        /// </summary>
        public static IList<JsonObject> GetJsonObjectArray(this JsonObject json, string paramName, bool required = false)
        {
            var result = new List<JsonObject>();
            object[] items = GetArray(json, paramName, required);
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
                long value;
                if (item == null || !long.TryParse(Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture), out value) ||
                    value < int.MinValue || value > int.MaxValue)
                    throw InvalidParameter(paramName);
                if (!distinct || !result.Contains((int)value))
                    result.Add((int)value);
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
            if (IsMissing(json, paramName))
            {
                if (required)
                    throw InvalidParameter(paramName);
                return null;
            }

            object[] items;
            if (!json.TryGetArray(paramName, out items) || items == null)
                throw InvalidParameter(paramName);
            return items;
        }

        /// <summary>
        /// The workspace of the version named by the parameter, or null when the parameter is missing.
        /// </summary>
        public static IWorkspace GetGdbVersion(this IWorkspace workspace, JsonObject json, string paramName = "gdbVersion")
        {
            string versionName = GetString(json, paramName);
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
                if (required)
                    throw InvalidParameter(paramName);
                return null;
            }
            return (IVersion)LrsLayerUtil.GetVersionedWorkspace(workspace, versionName, paramName);
        }
    }
}
