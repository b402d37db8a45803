namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// Outcome of locating a measure, station or geometry on a route. Names that mean the same outcome share
  /// a value, so that each reports as one status (see the esriLocating... statuses).
  /// </summary>
  public enum LocatingError
  {
    LocatingOK = 0,
    NoError = LocatingOK,
    None = LocatingOK,
    Successful = LocatingOK,

    InvalidRouteId = 1,
    LocInvalidRouteId = InvalidRouteId,
    InvalidMeasure = 2,
    CannotFindRoute = 3,
    RouteIsNotFound = CannotFindRoute,
    LocRouteNotExist = CannotFindRoute,
    RouteShapeEmpty = 4,
    RouteGeometryEmpty = RouteShapeEmpty,
    RouteHasNoGeometry = RouteShapeEmpty,
    RouteMeasuresNull = 5,
    RouteHasNoMeasures = RouteMeasuresNull,
    RouteNotMAware = 6,
    MultipleLocation = 7,
    AmbiguousLocation = MultipleLocation,
    LocatedAtSeveralGeometries = MultipleLocation,
    LocMultipleGeometries = MultipleLocation,
    NullExtent = 8,
    CannotFindLocation = 9,
    FailedToLocate = CannotFindLocation,
    ResultsAreNotFound = CannotFindLocation,
    CannotFindExtent = 10,
    FromPartialMatch = 11,
    ToPartialMatch = 12,
    FromToPartialMatch = 13,
    CannotFindParentEvent = 14,
    ParentEventInvalidMeasure = 15,
    ParentEventInvalidLength = 16,
    InvalidXYLocation = 17,
    InvalidReferentMethod = 18,
    FromReferentNotFound = 19,
    ToReferentNotFound = 20,
    FromToReferentsNotFound = 21,
    InvalidDates = 22,
    InvalidLineId = 23,
    DifferentLineIds = 24,
    InvalidLineOrder = 25,
    ReversedLineOrder = 26,

    // Location checks of the LRS server, reported as the status that they mean
    OutOfRange = CannotFindLocation,
    TargetLocationNotFoundInSource = CannotFindLocation,
    RouteIsNotLRSPath = RouteNotMAware,
    LocationOptions_PointIsNotOnLRS = CannotFindLocation,
    LocInvalidGeometry = RouteShapeEmpty,
    LocUnsupportedGeometryType = RouteNotMAware,
    LocStnNotExist = InvalidMeasure,
    LocStationValueOutOfRange = CannotFindLocation,
    NullOrNaNMeasure = InvalidMeasure,
    EqualMeasures = InvalidMeasure,
    ParentLineUndefined = InvalidLineId,
    SectionUndefined = InvalidLineOrder,
    NullFeature = RouteShapeEmpty,
    EventNotMeasured = RouteNotMAware,
    MNonMonotonic = CannotFindLocation,
    IndeterminateLocation = CannotFindLocation,
    StationOrMeasureNotFound = CannotFindExtent,
    // Station series pieces, told apart when they are combined
    StartStationOrMeasureNotFound = 117,
    EndStationOrMeasureNotFound,
    FromTillEndStationOrMeasureNotFound,
    StartOrEndStationOrMeasureNotOnRoute,

    // Event shape errors (stored in the LocError field of events)
    NoRouteId = 200,
    MeasureValueNaN,
    ZeroLengthLRSEvent,
    RouteDoesNotExistAtTime,
    NullPolyline,
    LrsNotMAware,
    MeasureMissingFromRoute,
    RouteMissingLine,
    RouteNotOnLine = DifferentLineIds,
    RouteMissingLineOrder = 209,
    InconsistentFromAndToLineOrder
  }
}
