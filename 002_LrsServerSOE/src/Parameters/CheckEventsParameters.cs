/*
 * Reads the check-events request JSON into typed fields, checking each parameter and throwing a
 * RestException with status 400 at the first problem. At least one of the three checks must be on,
 * and at least one location or line id must result. Explicit locations are parsed first. Each id
 * in routeIds is then appended as a location that shares the top-level fromMeasure and toMeasure,
 * so both inputs end up in one Locations list. Line ids are read only for station series networks.
 */
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.ArcGIS.Geometry;
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.LRSServer.Utils;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using GenericUtils = ESRI.Solutions.AdvancedLRS.Core.GenericUtils;

namespace ESRI.Solutions.LRSServer.Parameters
{
    internal class CheckEventsParameters
    {
        public bool CheckGaps;
        public bool CheckOverlaps;
        public bool CheckInvalidMeasures;
        public IList<int> EventLayerIds;
        public IList<CheckEventsLocation> Locations;
        public IList<string> LineIds;
        public DateTime? TemporalViewDate;
        public double? Tolerance;
        public bool ReturnGeometry;
        public double? MaxAllowableOffset;
        public ISpatialReference OutputSpatialReference;
        public string GdbVersion;

        private const string _checkGapsParam = "checkGaps";
        private const string _checkOverlapsParam = "checkOverlaps";
        private const string _checkInvalidMeasuresParam = "checkMeasuresNotOnRoute";
        private const string _eventLayerIdsParam = "eventLayerIds";
        private const string _routeIdsParam = "routeIds";
        private const string _lineIdsParam = "lineIds";
        private const string _locationsParam = "locations";
        private const string _toleranceParam = "tolerance";
        private const string _fromMeasureParam = "fromMeasure";
        private const string _toMeasureParam = "toMeasure";
        private const string _returnGeometryParam = "returnGeometry";
        private const string _maxAllowableOffsetParam = "maxAllowableOffset";
        private const string _outSRParam = "outSR";

        public CheckEventsParameters(JsonObject operationInput, IWorkspace workspace, bool isStationSeriesNetwork)
        {
            this.CheckGaps = ValidationUtil.GetBoolean(operationInput, _checkGapsParam, false);
            this.CheckOverlaps = ValidationUtil.GetBoolean(operationInput, _checkOverlapsParam, false);
            this.CheckInvalidMeasures = ValidationUtil.GetBoolean(operationInput, _checkInvalidMeasuresParam, false);

            // All three checks default to false when omitted, so a request that names none fails
            // here, before any other parameter is parsed.
            if (!this.CheckGaps && !this.CheckOverlaps && !this.CheckInvalidMeasures)
                throw new RestException(400, Resources.CheckEventsParams_SpecifyAtLeastOneCheck);

            this.EventLayerIds = ValidationUtil.GetIntArray(operationInput, _eventLayerIdsParam, true, true);

            this.Locations = new List<CheckEventsLocation>();
            // This array is optional. Each record is validated by CheckEventsLocation, which
            // reports the record's position within this array.
            IList<JsonObject> locRecords = ValidationUtil.GetJsonObjectArray(operationInput, _locationsParam, false);
            for (int i = 0; i < locRecords.Count; i++)
                this.Locations.Add(new CheckEventsLocation(locRecords[i], _locationsParam, i, isStationSeriesNetwork));

            IList<string> routeIds = ValidationUtil.GetStringArray(operationInput, _routeIdsParam, false, false, true);
            // Other networks get an empty list rather than null, so the final emptiness check can
            // read it safely.
            this.LineIds = isStationSeriesNetwork ? ValidationUtil.GetStringArray(operationInput, _lineIdsParam, false, false, true) : new List<string>();

            this.TemporalViewDate = ValidationUtil.GetTemporalViewDate(operationInput, "temporalViewDate");
            this.Tolerance = ValidationUtil.GetDouble(operationInput, _toleranceParam);
            if (this.Tolerance != null)
            {
                // NaN, infinity and negative values are rejected, while zero is allowed.
                if (this.Tolerance.Value.IsNaNOrInfinity() || this.Tolerance.Value < 0)
                    throw new RestException(400, string.Format(Resources.ParameterMustBeNonNegative, _toleranceParam));
            }

            double? fromMeas = ValidationUtil.GetDouble(operationInput, _fromMeasureParam);
            double? toMeas = ValidationUtil.GetDouble(operationInput, _toMeasureParam);
            if (fromMeas != null && toMeas != null)
            {
                // fromMeasure must be below toMeasure by more than 1e-06. For example, 10 and
                // 10.0000005 fail as equal within tolerance, while 10 and 10.01 pass. When either
                // measure is missing, no comparison is made.
                if (fromMeas.Value >= toMeas.Value || GenericUtils.IsWithinTolerance(toMeas.Value, fromMeas.Value, 1e-06))
                    throw new RestException(400, string.Format(Resources.ParameterMustBeLessThan, _fromMeasureParam, _toMeasureParam));
            }

            // Geometry is returned unless the request turns it off.
            this.ReturnGeometry = ValidationUtil.GetBoolean(operationInput, _returnGeometryParam, true);

            this.MaxAllowableOffset = ValidationUtil.GetDouble(operationInput, _maxAllowableOffsetParam);
            if (this.MaxAllowableOffset != null)
            {
                // Applies the same rule as tolerance: it must be finite and not negative.
                if (this.MaxAllowableOffset.Value.IsNaNOrInfinity() || this.MaxAllowableOffset.Value < 0)
                    throw new RestException(400, string.Format(Resources.ParameterMustBeNonNegative, _maxAllowableOffsetParam));
            }

            this.OutputSpatialReference = ValidationUtil.GetSpatialReference(operationInput, _outSRParam);

            const string gdbVersionParam = "gdbVersion";
            // Only the version name is kept, read by casting the returned workspace to IVersion.
            IWorkspace version = ValidationUtil.GetGdbVersion(workspace, operationInput, gdbVersionParam);
            if (version != null)
                this.GdbVersion = ((IVersion)version).VersionName;

            // This runs after the explicit locations are parsed, so locations from routeIds come
            // last. They carry no ToRouteId, and their shared measures may be null.
            foreach (string routeId in routeIds)
                this.Locations.Add(new CheckEventsLocation() { RouteId = routeId, FromMeasure = fromMeas, ToMeasure = toMeas });

            // It makes sense to specify at least one route location.
            if (Locations.IsEmpty() && LineIds.IsEmpty())
                throw new RestException(400, string.Format(Resources.CheckEventsParams_SpecifyAtLeastOneLocation, _locationsParam, _routeIdsParam, _lineIdsParam));
        }
    }
}
