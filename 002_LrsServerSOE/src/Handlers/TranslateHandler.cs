using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Cache;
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
	/// Implements the translate locations REST API endpoint
	/// </summary>
	class TranslateHandler : ILrsRestHandler
	{
		private const string _locationsParameter = "locations";
		private const string _targetNetworkLayerIdsParameter = "targetNetworkLayerIds";

		private IList<TranslateInputLocation> _inputLocations;
		private IList<TargetNetwork> _targetNetworks;
		private DateTime _viewDate;

		private LrsRestContext _context;
		private NetworkLayerInfo _sourceLayerInfo;
		private IFeatureClass _sourceNetworkFC;
		private RouteFeatureCache _sourceRouteCache;
		private LineRouteFeatureCache _sourceLineCache;
		private bool _isStationSeries;

		// Member class holding target network parameters
		private class TargetNetwork
		{
			public NetworkLayerInfo LayerInfo;
			public IFeatureClass NetworkFC;
			public double XYTolerance;
		}

		/// <summary>
		/// Handle the Translate API request
		/// </summary>
		public object HandleRequest(LrsRestContext context)
		{
			_context = context;

			// Open data sources
			_sourceLayerInfo = context.GetCurrentNetworkLayer();
			// ParseInputs may swap this for a feature class in the requested version. The refresh
			// below therefore runs after parsing.
			_sourceNetworkFC = context.GetDataSource(_sourceLayerInfo.LayerId);
			// Only station series networks honour ToRouteId for multi-route lines.
			_isStationSeries = _sourceLayerInfo.Network.SupportsLines;

			// Validate inputs
			ParseInputs();

			// Refresh source version
			LrsLayerUtil.RefreshVersion(_sourceNetworkFC.GetWorkspace() as IVersion);

			// Refresh target versions if target network is not source network
			foreach (var targetNetwork in _targetNetworks)
			{
				// Only targets in a different LRS are refreshed separately from the source.
				if (targetNetwork.LayerInfo.LrsInfo.Id != _sourceLayerInfo.LrsInfo.Id)
				{
					LrsLayerUtil.RefreshVersion(targetNetwork.NetworkFC.GetWorkspace() as IVersion);
				}
			}

			// Initialize cache
			InitCache();

			// Translate locations
			var resultLocations = _inputLocations.Select<TranslateInputLocation, TranslateResultLocation>(loc => Translate(loc)).ToList();

			// Build response object
			var response = new JsonObject();
			// Results keep the order of the input locations, one per input.
			response.AddArray(_locationsParameter, resultLocations.Select(item => item.ToJson()).ToArray());
			return response;
		}

		private void ParseInputs()
		{
			// Parse locations input
			_inputLocations = new List<TranslateInputLocation>();
			IList<JsonObject> jsonObjects = _context.OperationInput.GetJsonObjectArray(_locationsParameter, true);
			for (int i = 0; i < jsonObjects.Count; i++)
			{
				// Needs _isStationSeries already set, so ParseInputs must follow it.
				_inputLocations.Add(new TranslateInputLocation(jsonObjects[i], _locationsParameter, i, _isStationSeries));
			}

			// Determine versioned source network IF
			var sourceWorkspace = _sourceNetworkFC.GetWorkspace();
			// When a version is given, the source and every target are opened in that same version
			// name. Otherwise the layers' own data sources are used.
			var sourceGdbVersion = ValidationUtil.GetGdbVersion(sourceWorkspace, _context.OperationInput, "gdbVersion");
			string sourceVersionName = null;
			if (sourceGdbVersion != null)
			{
				sourceVersionName = ((IVersion)sourceGdbVersion).VersionName;
				_sourceNetworkFC = DynamicFeatureClass.GetNetworkFeatureClass(_sourceLayerInfo.LrsInfo.Lrs, _sourceLayerInfo.Network, sourceVersionName);
			}

			// Validate target networks
			_targetNetworks = new List<TargetNetwork>();
			// Target layer IDs are required. An ID that is not a network layer is rejected with
			// HTTP 400.
			foreach (var layerId in _context.OperationInput.GetIntArray(_targetNetworkLayerIdsParameter, true, true))
			{
				// Validate target network layer
				var networkLayerInfo = _context.MapInfo.FindNetworkLayer(layerId);
				if (networkLayerInfo == null)
				{
					throw new RestException(400,
						string.Format(Resources.InvalidParameter, _targetNetworkLayerIdsParameter),
						string.Format(Resources.LayerIdNotNetworkLayer, layerId));
				}

				// Open target network and validate spatial reference
				var networkFC = string.IsNullOrEmpty(sourceVersionName) ?
					_context.GetDataSource(layerId) :
					DynamicFeatureClass.GetNetworkFeatureClass(networkLayerInfo.LrsInfo.Lrs, networkLayerInfo.Network, sourceVersionName);

				// The tolerance is validated against each target's own spatial reference, so it is
				// held per target.
				var xyTolerance = ValidationUtil.GetXYTolerance(networkFC.GetSpatialReference(), _context.OperationInput, "tolerance");

				// Create target network member
				_targetNetworks.Add(new TargetNetwork
				{
					LayerInfo = networkLayerInfo,
					NetworkFC = networkFC,
					XYTolerance = xyTolerance
				});
			}

			// Parse & validate temporal view date parameter
			_viewDate = _context.OperationInput.GetTemporalViewDate("temporalViewDate");
		}

		/// <summary>
		/// Loads every needed route in one batch before translating. It depends on _viewDate, which
		/// ParseInputs sets.
		/// </summary>
		private void InitCache()
		{
			// Find route IDs from input
			var sourceRouteIds = _inputLocations
				.Select(loc => loc.RouteId)
				.Where(routeId => !string.IsNullOrEmpty(routeId))
				.ToHashSet();

			// Initialize ToRouteId cache if needed
			HashSet<string> toRouteIds = null;
			if (_isStationSeries)
			{
				toRouteIds = _inputLocations
					.Select(loc => loc.ToRouteId)
					.Where(routeId => !string.IsNullOrEmpty(routeId))
					.ToHashSet();

				// Add to route IDs into list of route IDs to load
				sourceRouteIds.UnionWith(toRouteIds);
			}

			// Initialize and load cache with all required route IDs
			_sourceRouteCache = new RouteFeatureCache(_sourceLayerInfo.LrsInfo.Lrs, _sourceLayerInfo.Network, _sourceNetworkFC)
			{
				TemporalViewDate = _viewDate
			};
			// Covers both RouteIds and, for station series, ToRouteIds. A duplicate ID is loaded
			// once.
			_sourceRouteCache.Load(sourceRouteIds);

			// Initialize and load line cache for station series network
			if (_isStationSeries)
			{
				// Retrieve line IDs associated with the ToRouteIDs that were loaded into the route cache
				var lineIds = _sourceRouteCache.GetAll().Where(route => !string.IsNullOrEmpty(route.LineId) && toRouteIds.Contains(route.RouteId)).Select(route => route.LineId).ToHashSet();

				// Load line cache
				_sourceLineCache = new LineRouteFeatureCache(_sourceLayerInfo.LrsInfo.Lrs, _sourceLayerInfo.Network, _sourceNetworkFC)
				{
					TemporalViewDate = _viewDate
				};
				_sourceLineCache.Load(lineIds);
			}
		}

		/// <summary>
		/// Translate the given input location
		/// </summary>
		private TranslateResultLocation Translate(TranslateInputLocation inputLoc)
		{
			// Handle station series ToRouteID location if present
			if (_isStationSeries && !string.IsNullOrEmpty(inputLoc.ToRouteId) && inputLoc.RouteId != inputLoc.ToRouteId && !inputLoc.HasMeasure)
			{
				// Only a line spanning two different routes with no point measure takes this path.
				return TranslateStationSeriesLine(inputLoc);
			}

			// Get source shape
			var sourcePolyline = _sourceRouteCache.Get(inputLoc.RouteId).Select(route => route.Shape as IPolyline).FirstOrDefault(geom => !geom.IsNullOrEmpty() && geom.IsMAware());

			// Return route result location if source does not exist or has no Ms
			if (sourcePolyline == null)
			{
				// A missing, empty or measure-less source returns the location with no
				// translations.
				return new TranslateResultLocation(inputLoc);
			}

			// Update input FromMeasure and ToMeasure if they were empty
			var fromMeasure = inputLoc.FromMeasure ?? double.NaN;
			var toMeasure = inputLoc.ToMeasure ?? double.NaN;
			if (!inputLoc.HasMeasure)
			{
				if (!inputLoc.HasFromMeasure)
				{
					fromMeasure = sourcePolyline.FromPoint.M;
					// The default is rounded to display precision and written back, so the
					// response echoes the value actually used.
					fromMeasure = fromMeasure.Round(_sourceLayerInfo.Network.MeasuresDisplayPrecision);
					inputLoc.FromMeasure = fromMeasure;
				}

				if (!inputLoc.HasToMeasure)
				{
					toMeasure = sourcePolyline.ToPoint.M;
					toMeasure = toMeasure.Round(_sourceLayerInfo.Network.MeasuresDisplayPrecision);
					inputLoc.ToMeasure = toMeasure;
				}
			}

			// Initialize output location with the input location (to include its id if provided)
			var resultLoc = new TranslateResultLocation(inputLoc);

			// Translate from and to measure to target networks
			if (inputLoc.HasMeasure)
			{
				// Only the first position at the measure is translated, even on a route that
				// passes it more than once.
				var linePoint = sourcePolyline.GetFirstPointAtM(inputLoc.Measure.Value);
				if (!linePoint.IsNullOrEmpty())
				{
					resultLoc.TranslatedLocations.AddRange(_targetNetworks.SelectMany(network => TranslatePoint(linePoint, network)));
				}
			}
			else if (inputLoc.HasFromMeasure && inputLoc.HasToMeasure)
			{
				// Missing ends were defaulted above, so both are always set here unless a point
				// measure was given.
				var lineSegment = sourcePolyline.GetSubcurveBetweenMs(fromMeasure, toMeasure);
				if (!lineSegment.IsNullOrEmpty())
				{
					resultLoc.TranslatedLocations.AddRange(_targetNetworks.SelectMany(network => TranslateLine(lineSegment, network)));
				}
			}

			return resultLoc;
		}

		/// <summary>
		/// Translate the given input Station Series with LineGeometry Location
		/// </summary>
		private TranslateResultLocation TranslateStationSeriesLine(TranslateInputLocation inputLoc)
		{
			// Get route data for source shape and crossing point
			var fromRouteData = _sourceRouteCache.Get(inputLoc.RouteId).FirstOrDefault();
			var toRouteData = _sourceRouteCache.Get(inputLoc.ToRouteId).FirstOrDefault();
			var fromRouteShape = fromRouteData.IfNotNull(route => route.Shape as IPolyline);
			var toRouteShape = toRouteData.IfNotNull(route => route.Shape as IPolyline);
			if (fromRouteData == null || toRouteData == null 
				|| string.IsNullOrEmpty(fromRouteData.LineId) || string.IsNullOrEmpty(toRouteData.LineId) || fromRouteData.LineId != toRouteData.LineId || fromRouteData.LineOrder == null || toRouteData.LineOrder == null
				|| fromRouteShape.IsNullOrEmpty() || toRouteShape.IsNullOrEmpty() || !fromRouteShape.IsMAware() || !toRouteShape.IsMAware())
			{
				// Return route result location if source does not exist or has/no Ms
				return new TranslateResultLocation(inputLoc);
			}

			// Trace the intermediate route shapes
			var lineRoutes = _sourceLineCache.Get(fromRouteData.LineId).ToList();
			var sourceRouteFromLineOrder = fromRouteData.LineOrder.Value;
			var sourceRouteToLineOrder = toRouteData.LineOrder.Value;
			bool isReverseLineDirection;
			// The direction flag decides which end of each route faces the other route.
			var intermediateShapes = StationSeriesUtil.GetIntermediateRouteShapes(lineRoutes, sourceRouteFromLineOrder, sourceRouteToLineOrder, out isReverseLineDirection);

			var fromMeasure = inputLoc.FromMeasure ?? double.NaN;
			var toMeasure = inputLoc.ToMeasure ?? double.NaN;

			// Set FromMeasure/ToMeasure if empty
			if (!inputLoc.HasFromMeasure)
			{
				// By default the line starts at the from route's start, or at its end when the
				// line runs reversed.
				var defaultFromMeasure = isReverseLineDirection ? fromRouteShape.ToPoint.M : fromRouteShape.FromPoint.M;
				// The geometry uses the unrounded measure. Only the echoed value is rounded.
				fromMeasure = defaultFromMeasure;
				defaultFromMeasure = defaultFromMeasure.Round(_sourceLayerInfo.Network.MeasuresDisplayPrecision);
				inputLoc.FromMeasure = defaultFromMeasure;
			}

			if (!inputLoc.HasToMeasure)
			{
				var defaultToMeasure = isReverseLineDirection ? toRouteShape.FromPoint.M : toRouteShape.ToPoint.M;
				toMeasure = defaultToMeasure;
				defaultToMeasure = defaultToMeasure.Round(_sourceLayerInfo.Network.MeasuresDisplayPrecision);
				inputLoc.ToMeasure = defaultToMeasure;
			}

			// Create merged feature with trimmed geometry from route from route geometry to right end
			var fromMeasureLine = fromMeasure;
			// Crossing measures are the ends where the from route hands over to the to route along
			// the line.
			var fromCrossingMeasureLine = isReverseLineDirection ? fromRouteShape.FromPoint.M : fromRouteShape.ToPoint.M;
			var toCrossingMeasureLine = isReverseLineDirection ? toRouteShape.ToPoint.M : toRouteShape.FromPoint.M;
			var toMeasureLine = toMeasure;
			var fromRouteSegmentGeom = fromRouteShape.GetSubcurveBetweenMs(fromMeasureLine, fromCrossingMeasureLine);
			var toRouteSegmentGeom = toRouteShape.GetSubcurveBetweenMs(toCrossingMeasureLine, toMeasureLine);

			// Create the result location
			var resultLoc = new TranslateResultLocation(inputLoc);

			// Merge geom from the trimmed start, middle routes, and trimmed end route geometries
			var mergedGeom = StationSeriesUtil.ConstructLineGeometry(fromRouteSegmentGeom, intermediateShapes, toRouteSegmentGeom, true);
			if (!mergedGeom.IsNullOrEmpty())
			{
				resultLoc.TranslatedLocations.AddRange(_targetNetworks.SelectMany(network => TranslateLine(mergedGeom, network)));
			}

			return resultLoc;
		}

		/// <summary>
		/// Translate the given point into the given target network
		/// </summary>
		private IList<TranslatedLocation> TranslatePoint(IPoint sourcePoint, TargetNetwork targetNetwork)
		{
			var translated = new List<TranslatedLocation>();
			using (var comReleaser = new ComReleaser())
			{
				// Create search envelope using XYTolerance
				IGeometry search;
				// Expansion is additive on every side. For example, a tolerance of 1 around (10,
				// 20) searches 9 to 11 by 19 to 21.
				if (targetNetwork.XYTolerance > 0)
				{
					var searchEnv = sourcePoint.Envelope;
					searchEnv.Expand(targetNetwork.XYTolerance, targetNetwork.XYTolerance, false);
					search = searchEnv;
				}
				else
				{
					search = sourcePoint;
				}

				// Create spatial filter
				var filter = this.CreateSpatialFilter(targetNetwork, search);

				// Search feature class
				var cursor = targetNetwork.NetworkFC.Search(filter, true);
				comReleaser.ManageLifetime(cursor);
				// The index is taken from the cursor because SubFields limits its fields.
				var compositeRouteIdFieldIndex = cursor.FindField(targetNetwork.LayerInfo.CompositeRouteIdFieldName);

				IFeature feature;
				while ((feature = cursor.NextFeature()) != null)
				{
					// Query route event measure at given point
					var routeId = feature.Value[compositeRouteIdFieldIndex].ToNullableString();
					if (!string.IsNullOrEmpty(routeId))
					{
						var line = feature.Shape as IPolyline;
						if (!line.IsNullOrEmpty())
						{
							// The nearest point may lie up to the tolerance away from the source
							// point.
							var nearestPt = line.QueryClosestPoint(sourcePoint);
							if (!nearestPt.IsNullOrEmpty())
							{
								var measure = nearestPt.M;
								// Rounded to the target network's display precision, not the
								// source's.
								measure = measure.Round(targetNetwork.LayerInfo.Network.MeasuresDisplayPrecision);
								translated.Add(new TranslatedLocation()
								{
									NetworkLayerId = targetNetwork.LayerInfo.LayerId,
									RouteId = routeId,
									Measure = measure,
								});
							}
						}
					}
				}
			}

			return translated;
		}

		/// <summary>
		/// Translate the given polyline into the given target network
		/// </summary>
		private IList<TranslatedLocation> TranslateLine(IPolyline sourcePolyline, TargetNetwork targetNetwork)
		{
			var translated = new List<TranslatedLocation>();
			using (var comReleaser = new ComReleaser())
			{
				// Create spatial filter
				var filter = CreateSpatialFilter(targetNetwork, sourcePolyline);

				// Search feature class
				var cursor = targetNetwork.NetworkFC.Search(filter, true);
				comReleaser.ManageLifetime(cursor);
				var compositeRouteIdFieldIndex = cursor.FindField(targetNetwork.LayerInfo.CompositeRouteIdFieldName);

				IFeature feature;
				while ((feature = cursor.NextFeature()) != null)
				{
					// Query intersecting line event measures with search polyline
					var routeId = feature.Value[compositeRouteIdFieldIndex].ToNullableString();
					if (!string.IsNullOrEmpty(routeId))
					{
						var routePolyline = feature.Shape as IPolyline;
						if (!routePolyline.IsNullOrEmpty())
						{
							// A one-dimensional overlap is required. Routes that only touch or
							// cross the source line give no result.
							var intersect = ((ITopologicalOperator)routePolyline).Intersect(sourcePolyline, esriGeometryDimension.esriGeometry1Dimension) as IPolyline;
							var geometryCollection = intersect as IGeometryCollection;
							if (geometryCollection != null && !intersect.IsNullOrEmpty())
							{
								for (int p = 0, pcount = geometryCollection.GeometryCount; p < pcount; p++)
								{
									var segment = geometryCollection.Geometry[p] as ICurve;
									if (segment != null)
									{
										var fromMeasure = segment.FromPoint.GetMeasure(routePolyline);
										var toMeasure = segment.ToPoint.GetMeasure(routePolyline);
										// A part whose ends have no readable measure is skipped.
										if (fromMeasure != null && toMeasure != null)
										{
											fromMeasure = fromMeasure.Value.Round(targetNetwork.LayerInfo.Network.MeasuresDisplayPrecision);
											toMeasure = toMeasure.Value.Round(targetNetwork.LayerInfo.Network.MeasuresDisplayPrecision);
											// Ordered after rounding so FromMeasure never exceeds
											// ToMeasure.
											GenericUtils.OrderValues(ref fromMeasure, ref toMeasure);
											translated.Add(new TranslatedLocation()
											{
												NetworkLayerId = targetNetwork.LayerInfo.LayerId,
												RouteId = routeId,
												FromMeasure = fromMeasure,
												ToMeasure = toMeasure,
											});
										}
									}
								}
							}
						}
					}
				}
			}

			return translated;
		}

		/// <summary>
		/// Returns a spatial query filter object for the given target network and temporal view date
		/// </summary>
		private ISpatialFilter CreateSpatialFilter(TargetNetwork targetNetwork, IGeometry geometry)
		{
			ISpatialFilter filter = new SpatialFilterClass
			{
				Geometry = geometry,
				GeometryField = targetNetwork.NetworkFC.ShapeFieldName,
				SpatialRel = esriSpatialRelEnum.esriSpatialRelIntersects,
				SearchOrder = esriSearchOrder.esriSearchOrderSpatial,
				SubFields = targetNetwork.LayerInfo.CompositeRouteIdFieldName + "," + targetNetwork.NetworkFC.ShapeFieldName
			};
			// Only routes valid at the view date are returned.
			filter.AppendTemporalFilter(targetNetwork.LayerInfo.FromDateFieldName, targetNetwork.LayerInfo.ToDateFieldName, _viewDate, targetNetwork.NetworkFC.GetWorkspace());
			return filter;
		}
	}
}
