using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Model;
using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.LRSServer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ESRI.Solutions.LRSServer.Handlers
{
	/// <summary>
	/// Implements the concurrencies REST API endpoint: for each route location, the sections of its measure range
	/// that other routes of the network share, with the dominant route of each section.
	/// </summary>
	class ConcurrenciesHandler : ILrsRestHandler
	{
		private const string _locationsParameter = "locations";
		private const string _fromDateParameter = "fromDate";
		private const string _toDateParameter = "toDate";

		private IList<ConcurrenciesInputLocation> _inputLocations;
		private DateTime? _viewDate;	// the time of the routes when no date range is given
		private DateTime? _fromDate;
		private DateTime? _toDate;

		private LrsRestContext _context;
		private NetworkLayerInfo _layerInfo;
		private Network _network;
		private IFeatureClass _networkFC;
		private double _mTolerance;

		// A route of the network in one time slice, with its values of the route priority rule fields
		private class RouteSlice
		{
			public string RouteId;
			public IPolyline Shape;
			public DateTime? FromDate;
			public DateTime? ToDate;
			public readonly IDictionary<string, string> RuleValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}

		// The measure range of the location's route that another route slice shares
		private class Overlap
		{
			public RouteSlice Route;
			public double FromMeasure;
			public double ToMeasure;
		}

		// A section of the location's route and the route slices that share all of it
		private class Section
		{
			public double FromMeasure;
			public double ToMeasure;
			public List<Overlap> Overlaps;
		}

		/// <summary>
		/// Handle the Concurrencies API request
		/// </summary>
		public object HandleRequest(LrsRestContext context)
		{
			_context = context;
			_layerInfo = context.GetCurrentNetworkLayer();
			_network = _layerInfo.Network;
			_networkFC = context.GetDataSource(_layerInfo.LayerId);

			ParseInputs();

			LrsLayerUtil.RefreshVersion(_networkFC.GetWorkspace() as IVersion);
			_mTolerance = _networkFC.GetMTolerance();
			// A NaN tolerance would make every comparison with it false, so no overlap or cut
			// would ever be kept.
			if (double.IsNaN(_mTolerance))
				_mTolerance = 0;

			var resultLocations = _inputLocations.Select(FindConcurrencies).ToList();

			var response = new JsonObject();
			response.AddArray(_locationsParameter, resultLocations.Select(item => item.ToJson()).ToArray());
			return response;
		}

		private void ParseInputs()
		{
			_inputLocations = new List<ConcurrenciesInputLocation>();
			IList<JsonObject> jsonObjects = _context.OperationInput.GetJsonObjectArray(_locationsParameter, true);
			for (int i = 0; i < jsonObjects.Count; i++)
			{
				_inputLocations.Add(new ConcurrenciesInputLocation(jsonObjects[i], _locationsParameter, i));
			}

			IWorkspace gdbVersion = _networkFC.GetWorkspace().GetGdbVersion(_context.OperationInput);
			if (gdbVersion != null)
			{
				_networkFC = DynamicFeatureClass.GetNetworkFeatureClass(_layerInfo.LrsInfo.Lrs, _network, ((IVersion)gdbVersion).VersionName);
			}

			// A date range (fromDate and/or toDate) takes the routes of that time, else the routes at the temporal view date
			_fromDate = _context.OperationInput.GetDate(_fromDateParameter);
			_toDate = _context.OperationInput.GetDate(_toDateParameter);
			// Equal dates are rejected too, because the range must have a length.
			if (_fromDate.HasValue && _toDate.HasValue && _fromDate.Value >= _toDate.Value)
			{
				throw new RestException(400, Resources.FromDateEarlierThanToDate);
			}
			// The temporal view date is read only when neither date is given. Otherwise _viewDate
			// stays null and the range rules apply.
			if (!_fromDate.HasValue && !_toDate.HasValue)
			{
				_viewDate = _context.OperationInput.GetTemporalViewDate("temporalViewDate");
			}
		}

		/// <summary>
		/// Finds the concurrent sections of the given location's route
		/// </summary>
		private ConcurrenciesResultLocation FindConcurrencies(ConcurrenciesInputLocation inputLoc)
		{
			var result = new ConcurrenciesResultLocation(inputLoc);

			var whereClause = new List<string> { inputLoc.RouteId }.BuildSqlInClause(_network.PersistedFeatureClassRouteIdFieldName,
				_networkFC.Fields.IsStringFieldType(_network.PersistedFeatureClassRouteIdFieldName));
			// One route ID can have several slices, one per time. Each slice is searched and
			// reported on its own.
			foreach (var route in QueryRouteSlices(new QueryFilterClass { WhereClause = whereClause }))
			{
				var mSegmentation = (IMSegmentation)route.Shape;
				double fromMeasure = inputLoc.HasFromMeasure ? inputLoc.FromMeasure.Value : mSegmentation.MMin;
				double toMeasure = inputLoc.HasToMeasure ? inputLoc.ToMeasure.Value : mSegmentation.MMax;
				// Measures given in reverse are swapped, so the subcurve and clamping work on from
				// ≤ to.
				GenericUtils.OrderValues(ref fromMeasure, ref toMeasure);

				var searchShape = route.Shape.GetSubcurveBetweenMs(fromMeasure, toMeasure);
				// The requested measures do not fall on this slice.
				if (searchShape.IsNullOrEmpty())
					continue;

				// Route slices of other routes that share a part of the location's range
				ISpatialFilter filter = new SpatialFilterClass
				{
					Geometry = searchShape,
					GeometryField = _networkFC.ShapeFieldName,
					SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects
				};
				var overlaps = new List<Overlap>();
				// Other time slices of the location's own route never count as concurrent, nor do
				// routes that never live at the same time as it.
				foreach (var other in QueryRouteSlices(filter).Where(other => other.RouteId != route.RouteId && ShareTime(route, other)))
				{
					overlaps.AddRange(FindOverlaps(route, other, searchShape, fromMeasure, toMeasure));
				}

				foreach (var section in BuildSections(route, overlaps))
				{
					AddConcurrencies(result, route, section);
				}
			}

			return result;
		}

		/// <summary>
		/// The M-aware route slices that match the filter and belong to the requested time
		/// </summary>
		private IList<RouteSlice> QueryRouteSlices(IQueryFilter filter)
		{
			var slices = new List<RouteSlice>();
			IFields fields = _networkFC.Fields;
			var routeIdField = new FieldInfo(_network.PersistedFeatureClassRouteIdFieldName, fields);
			var fromDateField = new FieldInfo(_network.FromDateFieldName, fields);
			var toDateField = new FieldInfo(_network.ToDateFieldName, fields);
			var ruleFields = _network.RoutePriorityRules.Select(rule => new FieldInfo(rule.FieldName, fields)).ToList();

			filter.SubFields = FieldInfo.GetPresentFields(new[] { routeIdField, fromDateField, toDateField }.Concat(ruleFields).ToArray());
			filter.AddFields(_networkFC.OIDFieldName, _networkFC.ShapeFieldName);

			using (var comReleaser = new ComReleaser())
			{
				IFeatureCursor cursor = _networkFC.Search(filter, false);
				comReleaser.ManageLifetime(cursor);

				IFeature feature;
				while ((feature = cursor.NextFeature()) != null)
				{
					var slice = new RouteSlice
					{
						RouteId = feature.GetValue(routeIdField).ToNullableString(),
						Shape = feature.Shape as IPolyline,
						FromDate = feature.GetValue(fromDateField).ToNullableDateTime(),
						ToDate = feature.GetValue(toDateField).ToNullableDateTime()
					};
					// Time is filtered here in memory. Slices without a route ID, shape or M
					// values are dropped.
					if (string.IsNullOrEmpty(slice.RouteId) || slice.Shape.IsNullOrEmpty() || !slice.Shape.IsMAware() || !IsInTime(slice))
						continue;

					// Rule fields missing from the feature class get no entry and so rank last.
					foreach (var ruleField in ruleFields.Where(field => field.Exists))
					{
						slice.RuleValues[ruleField.Name] = feature.GetValue(ruleField).ToNullableString();
					}
					slices.Add(slice);
				}
			}

			return slices;
		}

		/// <summary>
		/// Whether the route slice lives at the temporal view date, or during the date range
		/// </summary>
		private bool IsInTime(RouteSlice slice)
		{
			if (_viewDate.HasValue)
			{
				return slice.FromDate.ContainsViewDate(slice.ToDate, _viewDate.Value);
			}
			// A slice must start before the range ends and end after it starts. A slice that ends
			// exactly at fromDate is left out.
			return (!slice.FromDate.HasValue || !_toDate.HasValue || slice.FromDate.Value < _toDate.Value) &&
			       (!slice.ToDate.HasValue || !_fromDate.HasValue || slice.ToDate.Value > _fromDate.Value);
		}

		private static bool ShareTime(params RouteSlice[] slices)
		{
			DateTime? fromDate, toDate;
			return CommonTime(slices, out fromDate, out toDate);
		}

		/// <summary>
		/// The time that all route slices live (a null date is open); false when they never live together
		/// </summary>
		private static bool CommonTime(IEnumerable<RouteSlice> slices, out DateTime? fromDate, out DateTime? toDate)
		{
			fromDate = null;
			toDate = null;
			foreach (var slice in slices)
			{
				if (slice.FromDate.HasValue && (!fromDate.HasValue || slice.FromDate.Value > fromDate.Value))
					fromDate = slice.FromDate;
				if (slice.ToDate.HasValue && (!toDate.HasValue || slice.ToDate.Value < toDate.Value))
					toDate = slice.ToDate;
			}
			// The common time runs from the latest start to the earliest end. Slices living A–open
			// and B–C with A < B < C share B–C. Touching ends (C = C) count as no common time.
			return !fromDate.HasValue || !toDate.HasValue || fromDate.Value < toDate.Value;
		}

		/// <summary>
		/// The measure ranges of the location's route (within the searched range) where the other route has the same geometry
		/// </summary>
		private IEnumerable<Overlap> FindOverlaps(RouteSlice route, RouteSlice other, IPolyline searchShape, double fromMeasure, double toMeasure)
		{
			var overlaps = new List<Overlap>();
			var intersection = ((ITopologicalOperator)other.Shape).Intersect(searchShape, esriGeometryDimension.esriGeometry1Dimension) as IGeometryCollection;
			if (intersection == null || ((IGeometry)intersection).IsNullOrEmpty())
				return overlaps;

			for (int i = 0, count = intersection.GeometryCount; i < count; i++)
			{
				var part = intersection.Geometry[i] as ICurve;
				if (part == null || part.IsEmpty)
					continue;

				// The ends of each shared part are measured on the location's route, so a part
				// drawn the other way is ordered below. The closest point can lie outside the
				// searched range, hence the clamping.
				double? partFrom = MeasureOnRoute(route.Shape, part.FromPoint);
				double? partTo = MeasureOnRoute(route.Shape, part.ToPoint);
				if (!partFrom.HasValue || !partTo.HasValue)
					continue;

				GenericUtils.OrderValues(ref partFrom, ref partTo);
				double from = Math.Max(partFrom.Value, fromMeasure);
				double to = Math.Min(partTo.Value, toMeasure);
				// A crossing at a point or a shared stretch shorter than the tolerance is not an
				// overlap.
				if (to - from > _mTolerance)
					overlaps.Add(new Overlap { Route = other, FromMeasure = from, ToMeasure = to });
			}
			return overlaps;
		}

		private static double? MeasureOnRoute(IPolyline routeShape, IPoint point)
		{
			var closest = routeShape.QueryClosestPoint(point);
			if (closest.IsNullOrEmpty() || closest.M.IsNaNOrInfinity())
				return null;
			return closest.M;
		}

		/// <summary>
		/// Cuts the location's measure range at the ends of the overlaps: each piece is shared by the route slices
		/// that overlap all of it and live together; neighbouring pieces with the same route slices make one section.
		/// </summary>
		private IList<Section> BuildSections(RouteSlice route, IList<Overlap> overlaps)
		{
			var sections = new List<Section>();
			var cuts = new List<double>();
			foreach (double m in overlaps.SelectMany(overlap => new[] { overlap.FromMeasure, overlap.ToMeasure }).OrderBy(m => m))
			{
				// Ends closer than the M tolerance to the previous cut merge into it. With
				// tolerance 0.001, overlaps 10–20 and 20.0005–30 give cuts 10, 20 and 30, so no
				// sliver piece is made.
				if (cuts.Count == 0 || m - cuts[cuts.Count - 1] > _mTolerance)
					cuts.Add(m);
			}

			var openSections = new List<Section>();
			for (int i = 0; i < cuts.Count - 1; i++)
			{
				double from = cuts[i], to = cuts[i + 1];
				// The tolerance lets an overlap whose end lies just inside a cut still cover the
				// whole piece.
				var cover = overlaps.Where(overlap => overlap.FromMeasure <= from + _mTolerance && overlap.ToMeasure >= to - _mTolerance).ToList();

				var nextOpenSections = new List<Section>();
				foreach (var group in GroupByTime(route, cover))
				{
					// A piece continues an open section only when the same overlaps cover it. The
					// equal count plus an empty Except test this set equality by reference. A gap,
					// or any change in the set, starts a new section.
					var section = openSections.FirstOrDefault(open => open.Overlaps.Count == group.Count && !open.Overlaps.Except(group).Any());
					if (section == null)
					{
						section = new Section { FromMeasure = from, Overlaps = group };
						sections.Add(section);
					}
					section.ToMeasure = to;
					nextOpenSections.Add(section);
				}
				openSections = nextOpenSections;
			}

			return sections;
		}

		/// <summary>
		/// The sets of overlapping route slices that live together with the location's route (one set at a
		/// temporal view date; at each change of the set within a date range otherwise)
		/// </summary>
		private IEnumerable<List<Overlap>> GroupByTime(RouteSlice route, IList<Overlap> cover)
		{
			var groups = new List<List<Overlap>>();
			// An empty cover gives no groups, so the piece makes no section and closes every open
			// one.
			if (cover.Count == 0)
				return groups;
			if (_viewDate.HasValue)
			{
				groups.Add(cover.ToList());
				return groups;
			}

			// The dates of the location's route, of the covering slices and of the range ends are
			// kept only inside the range. Sorted, each neighbouring pair is one interval in which
			// no slice starts or ends.
			var dates = new[] { route }.Concat(cover.Select(overlap => overlap.Route))
				.SelectMany(slice => new[] { slice.FromDate, slice.ToDate })
				.Where(date => date.HasValue).Select(date => date.Value)
				.Concat(new[] { _fromDate ?? DateTime.MinValue, _toDate ?? DateTime.MaxValue })
				.Where(date => date >= (_fromDate ?? DateTime.MinValue) && date <= (_toDate ?? DateTime.MaxValue))
				.Distinct().OrderBy(date => date).ToList();

			for (int i = 0; i < dates.Count - 1; i++)
			{
				DateTime from = dates[i], to = dates[i + 1];
				// A slice must live over the whole interval, and a null date is open. Intervals
				// where the location's route slice does not live are skipped.
				Func<RouteSlice, bool> lives = slice => (slice.FromDate ?? DateTime.MinValue) <= from && (slice.ToDate ?? DateTime.MaxValue) >= to;
				if (!lives(route))
					continue;

				var group = cover.Where(overlap => lives(overlap.Route)).ToList();
				// The same set of slices may live together in several intervals, but it is added
				// once.
				if (group.Count > 0 && !groups.Any(other => other.Count == group.Count && !other.Except(group).Any()))
					groups.Add(group);
			}
			return groups;
		}

		/// <summary>
		/// Adds the concurrencies of a section: the location's route and each route slice sharing it, with their
		/// measures, the time they live together and which one dominates
		/// </summary>
		private void AddConcurrencies(ConcurrenciesResultLocation result, RouteSlice route, Section section)
		{
			var slices = new[] { route }.Concat(section.Overlaps.Select(overlap => overlap.Route)).ToList();
			DateTime? fromDate, toDate;
			CommonTime(slices, out fromDate, out toDate);

			DominanceError dominanceError;
			RouteSlice dominant = FindDominantRoute(slices, out dominanceError);
			// Section IDs continue across all slices of the location and start at 1.
			int sectionId = result.Concurrencies.Select(item => item.SectionId).DefaultIfEmpty(0).Max() + 1;

			IPoint fromPoint = route.Shape.GetFirstPointAtM(section.FromMeasure);
			IPoint toPoint = route.Shape.GetFirstPointAtM(section.ToMeasure);
			foreach (var slice in slices)
			{
				// Other routes' measures come from projecting the section's end points on them.
				// They are NaN when no measure is found there.
				double? fromMeasure = slice == route ? section.FromMeasure : MeasureOnRoute(slice.Shape, fromPoint);
				double? toMeasure = slice == route ? section.ToMeasure : MeasureOnRoute(slice.Shape, toPoint);
				GenericUtils.OrderValues(ref fromMeasure, ref toMeasure);

				result.Concurrencies.Add(new Concurrency
				{
					RouteId = slice.RouteId,
					FromMeasure = (fromMeasure ?? double.NaN).Round(_network.MeasuresDisplayPrecision),
					ToMeasure = (toMeasure ?? double.NaN).Round(_network.MeasuresDisplayPrecision),
					FromDate = fromDate,
					ToDate = toDate,
					SectionId = sectionId,
					IsDominant = slice == dominant,
					DominanceError = dominanceError
				});
			}
		}

		/// <summary>
		/// The route that dominates the section by the network's route priority rules: rule after rule (by priority),
		/// the routes whose field value comes first in the rule's values remain, until one is left
		/// </summary>
		private RouteSlice FindDominantRoute(IList<RouteSlice> slices, out DominanceError dominanceError)
		{
			// Rules apply in ascending Priority order.
			var rules = _network.RoutePriorityRules.OrderBy(rule => rule.Priority).ToList();
			if (rules.Count == 0)
			{
				dominanceError = DominanceError.NoAttributes;
				return null;
			}

			var candidates = slices.ToList();
			foreach (RoutePriorityRule rule in rules)
			{
				// A lower rank is better. A missing field, a null value or a value not in the
				// rule's list ranks int.MaxValue and loses to any listed value.
				var ranks = candidates.ToDictionary(slice => slice, slice => Rank(rule, slice));
				int best = ranks.Values.Min();
				// At least one candidate always remains, because best is the minimum of their own
				// ranks.
				candidates = candidates.Where(slice => ranks[slice] == best).ToList();
				if (candidates.Count == 1)
				{
					dominanceError = DominanceError.OK;
					return candidates[0];
				}
			}

			// Several candidates are left after the last rule, so no slice is marked dominant.
			dominanceError = DominanceError.Tie;
			return null;
		}

		private static int Rank(RoutePriorityRule rule, RouteSlice slice)
		{
			string value;
			if (string.IsNullOrEmpty(rule.FieldName) || !slice.RuleValues.TryGetValue(rule.FieldName, out value) || value == null)
				return int.MaxValue;

			var values = rule.Values.ToList();
			int index = values.FindIndex(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
			return index == -1 ? int.MaxValue : index;
		}
	}
}
