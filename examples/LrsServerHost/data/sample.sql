-- Sample LRS workspace: one LRS (Lrs_Metadata) with two networks over the same centerlines, in Web Mercator
-- (wkid 3857), coordinates and measures in metres. Geometry is ESRI JSON text, dates 'yyyy-MM-dd HH:mm:ss' text.
CREATE TABLE GDB_Catalog (TableName TEXT PRIMARY KEY, AliasName TEXT, ShapeType TEXT, ShapeField TEXT, HasM INTEGER, HasZ INTEGER,
  Wkid INTEGER, XYTolerance REAL, MTolerance REAL, XYResolution REAL, MResolution REAL, IsVersioned INTEGER, FieldInfo TEXT);
CREATE TABLE GDB_Domains (Name TEXT PRIMARY KEY, FieldType TEXT, Definition TEXT);

INSERT INTO GDB_Domains VALUES
('dLRSNetworks', 'esriFieldTypeInteger', '{"type":"codedValue","codedValues":[{"name":"EngineeringNetwork","code":1},{"name":"CountyNetwork","code":2}]}'),
('dRouteType', 'esriFieldTypeInteger', '{"type":"codedValue","codedValues":[{"name":"Interstate","code":1},{"name":"US Highway","code":2},{"name":"State Route","code":3}]}'),
('dActivityType', 'esriFieldTypeInteger', '{"type":"codedValue","codedValues":[{"name":"Create Route","code":1},{"name":"Calibrate Route","code":2},{"name":"Retire Route","code":4},{"name":"Extend Route","code":5}]}');

CREATE TABLE GDB_Subtypes (TableName TEXT, FieldName TEXT, Code INTEGER, Name TEXT, IsDefault INTEGER);
INSERT INTO GDB_Subtypes VALUES
('LRSE_Crash', 'Severity', 1, 'Fatal', 0), ('LRSE_Crash', 'Severity', 2, 'Injury', 0), ('LRSE_Crash', 'Severity', 3, 'Property Damage', 1);

INSERT INTO GDB_Catalog VALUES
('LRSN_EngineeringNetwork', 'Engineering Network', 'esriGeometryPolyline', 'Shape', 1, 0, 3857, 0.001, 0.001, 0.0001, 0.0001, 1, '{"RouteType":{"domain":"dRouteType"}}'),
('LRSN_CountyNetwork', 'County Network', 'esriGeometryPolyline', 'Shape', 1, 0, 3857, 0.001, 0.001, 0.0001, 0.0001, 1, NULL),
('LRSE_Crash', 'Crashes', 'esriGeometryPoint', 'Shape', 0, 0, 3857, 0.001, 0.001, 0.0001, 0.0001, 1, NULL),
('LRSE_SpeedLimit', 'Speed Limits', 'esriGeometryPolyline', 'Shape', 1, 0, 3857, 0.001, 0.001, 0.0001, 0.0001, 1, NULL),
('LRSE_Station', 'Stations', 'esriGeometryPoint', 'Shape', 0, 0, 3857, 0.001, 0.001, 0.0001, 0.0001, 1, NULL),
('LRS_Redline', 'Redlines', 'esriGeometryPolyline', 'Shape', 1, 0, 3857, 0.001, 0.001, 0.0001, 0.0001, 1, '{"NetworkId":{"domain":"dLRSNetworks"},"ActivityType":{"domain":"dActivityType"}}'),
('LRS_Centerline', 'Centerlines', 'esriGeometryPolyline', 'Shape', 0, 0, 3857, 0.001, 0.001, 0.0001, 0.0001, 1, NULL),
('LRS_CalibrationPoint', 'Calibration Points', 'esriGeometryPoint', 'Shape', 0, 0, 3857, 0.001, 0.001, 0.0001, 0.0001, 1, '{"NetworkId":{"domain":"dLRSNetworks"}}'),
('LRSI_Intersection', 'Intersections', 'esriGeometryPoint', 'Shape', 0, 0, 3857, 0.001, 0.001, 0.0001, 0.0001, 1, NULL),
('Landmark', 'Landmarks', 'esriGeometryPoint', 'Shape', 0, 0, 3857, 0.001, 0.001, 0.0001, 0.0001, 0, NULL),
('District', 'Districts', NULL, NULL, 0, 0, NULL, NULL, NULL, NULL, NULL, 0, NULL),
('Lrs_Metadata', 'LRS Metadata', NULL, NULL, 0, 0, NULL, NULL, NULL, NULL, NULL, 0, NULL),
('Lrs_Locks', 'LRS Locks', NULL, NULL, 0, 0, NULL, NULL, NULL, NULL, NULL, 0, NULL);

CREATE TABLE Lrs_Metadata (ObjectID INTEGER PRIMARY KEY, Name TEXT, Description TEXT);
INSERT INTO Lrs_Metadata VALUES (1, 'SampleLRS', '{
 "lrsId": "5b1f3c2a-7d4e-4f60-9a8b-1c2d3e4f5a6b", "name": "SampleLRS", "description": "Sample linear referencing system",
 "centerlineFCName": "LRS_Centerline", "calibrationPointFCName": "LRS_CalibrationPoint", "redlineFCName": "LRS_Redline",
 "fieldNames": {
  "redline": {"routeId": "RouteId", "routeName": "RouteName", "fromMeasure": "FromMeasure", "toMeasure": "ToMeasure",
   "effectiveDate": "EffectiveDate", "activityType": "ActivityType", "networkId": "NetworkId"},
  "centerline": {"roadwayId": "RoadwayId"},
  "calibrationPoint": {"routeId": "RouteId", "networkId": "NetworkId", "fromDate": "FromDate", "toDate": "ToDate", "measure": "Measure"}},
 "conflictPreventionEnabled": true, "allowLockTransfer": true, "defaultVersionName": "DEFAULT",
 "networks": [
  {"networkId": 1, "name": "EngineeringNetwork", "persistedFeatureClassName": "LRSN_EngineeringNetwork",
   "persistedFeatureClassRouteIdFieldName": "RouteId", "routeFieldNames": [{"name": "RouteId"}],
   "fromDateFieldName": "FromDate", "toDateFieldName": "ToDate", "supportsRouteName": true, "routeNameFieldName": "RouteName",
   "supportsLines": true, "lineIdFieldName": "LineId", "lineNameFieldName": "LineName", "lineOrderFieldName": "LineOrder",
   "unitsOfMeasure": 9, "measuresDisplayPrecision": 3, "timeZoneOffset": 0,
   "routePriorityRules": [{"priority": 1, "fieldName": "RouteType", "values": ["1", "2", "3"]}],
   "eventTables": [
    {"name": "Crashes", "isFeaturized": true, "featureClassName": "LRSE_Crash", "eventIdFieldName": "EventId",
     "routeIdFieldName": "RouteId", "fromDateFieldName": "FromDate", "toDateFieldName": "ToDate",
     "fromMeasureFieldName": "Measure", "locErrorFieldName": "LocError"},
    {"name": "SpeedLimits", "isFeaturized": true, "featureClassName": "LRSE_SpeedLimit", "eventIdFieldName": "EventId",
     "routeIdFieldName": "RouteId", "fromDateFieldName": "FromDate", "toDateFieldName": "ToDate",
     "fromMeasureFieldName": "FromMeasure", "toMeasureFieldName": "ToMeasure", "locErrorFieldName": "LocError"},
    {"name": "Stations", "isFeaturized": true, "featureClassName": "LRSE_Station", "eventIdFieldName": "EventId",
     "routeIdFieldName": "RouteId", "fromDateFieldName": "FromDate", "toDateFieldName": "ToDate",
     "fromMeasureFieldName": "Measure", "locErrorFieldName": "LocError",
     "referenceOffsetType": "Station", "stationUnitOfMeasure": "esriMeters", "aheadStationField": "AheadStation",
     "backStationField": "BackStation", "stationMeasureIncreaseField": "StationDirection", "stationMeasureDecreaseValues": "D"}],
   "intersectionClasses": [
    {"name": "Intersections", "featureClassName": "LRSI_Intersection", "intersectionIdFieldName": "IntersectionId",
     "intersectionNameFieldName": "IntersectionName", "routeIdFieldName": "RouteId", "measureFieldName": "Measure",
     "fromDateFieldName": "FromDate", "toDateFieldName": "ToDate", "parentNetworkDescriptionFieldName": "RouteName",
     "intersectingFeatureClassNames": [{"featureClassName": "LRSN_EngineeringNetwork", "nameSeparator": " & "}]}]},
  {"networkId": 2, "name": "CountyNetwork", "persistedFeatureClassName": "LRSN_CountyNetwork",
   "persistedFeatureClassRouteIdFieldName": "RouteId", "routeFieldNames": [{"name": "RouteId"}],
   "fromDateFieldName": "FromDate", "toDateFieldName": "ToDate", "supportsRouteName": true, "routeNameFieldName": "RouteName",
   "supportsLines": false, "unitsOfMeasure": 9, "measuresDisplayPrecision": 3, "timeZoneOffset": 0}]}');

CREATE TABLE Lrs_Locks (ObjectId INTEGER PRIMARY KEY, NetworkId INTEGER, RouteId TEXT, LockUser TEXT, LockVersion TEXT,
  LockDateTime DATETIME, EventFeatureClass TEXT);

CREATE TABLE LRSN_EngineeringNetwork (OBJECTID INTEGER PRIMARY KEY, RouteId TEXT, RouteName TEXT, FromDate DATETIME, ToDate DATETIME,
  LineId TEXT, LineName TEXT, LineOrder INTEGER, RouteType INTEGER, Shape GEOMETRY);
INSERT INTO LRSN_EngineeringNetwork VALUES
(1, 'R1', 'I-10', '2000-01-01 00:00:00', NULL, 'L1', 'I-10 Line', 1, 1, '{"hasM":true,"paths":[[[0,0,0],[1000,0,1000],[2000,0,2000],[3000,0,3000]]]}'),
(2, 'R2', 'US-90', '2000-01-01 00:00:00', NULL, 'L2', 'US-90 Line', 1, 2, '{"hasM":true,"paths":[[[1000,-500,0],[1000,0,500],[2000,0,1500],[2000,1000,2500]]]}'),
(3, 'R3', 'I-10 East', '2000-01-01 00:00:00', NULL, 'L1', 'I-10 Line', 2, 1, '{"hasM":true,"paths":[[[3000,0,3000],[4000,0,4000]]]}'),
(4, 'R4', 'Old SR-4', '2000-01-01 00:00:00', '2010-01-01 00:00:00', 'L3', 'SR-4 Line', 1, 3, '{"hasM":true,"paths":[[[0,500,0],[1000,500,1000]]]}');

CREATE TABLE LRSN_CountyNetwork (OBJECTID INTEGER PRIMARY KEY, RouteId TEXT, RouteName TEXT, FromDate DATETIME, ToDate DATETIME, Shape GEOMETRY);
INSERT INTO LRSN_CountyNetwork VALUES
(1, 'C1', 'County Road 1', '2000-01-01 00:00:00', NULL, '{"hasM":true,"paths":[[[0,0,5000],[1000,0,6000],[2000,0,7000]]]}'),
(2, 'C2', 'County Road 2', '2000-01-01 00:00:00', NULL, '{"hasM":true,"paths":[[[2000,0,0],[3000,0,1000],[4000,0,2000]]]}'),
(3, 'C3', 'County Road 3', '2000-01-01 00:00:00', NULL, '{"hasM":true,"paths":[[[1000,-500,200],[1000,0,700]]]}'),
(4, 'C4', 'County Road 4', '2000-01-01 00:00:00', NULL, '{"hasM":true,"paths":[[[2000,0,0],[2000,1000,1000]]]}');

CREATE TABLE LRS_Centerline (OBJECTID INTEGER PRIMARY KEY, RoadwayId TEXT, Shape GEOMETRY);
INSERT INTO LRS_Centerline VALUES
(1, 'CL1', '{"paths":[[[0,0],[1000,0]]]}'), (2, 'CL2', '{"paths":[[[1000,0],[2000,0]]]}'),
(3, 'CL3', '{"paths":[[[2000,0],[3000,0]]]}'), (4, 'CL4', '{"paths":[[[3000,0],[4000,0]]]}'),
(5, 'CL5', '{"paths":[[[1000,-500],[1000,0]]]}'), (6, 'CL6', '{"paths":[[[2000,0],[2000,1000]]]}'),
(7, 'CL7', '{"paths":[[[0,500],[1000,500]]]}');

CREATE TABLE LRS_CalibrationPoint (OBJECTID INTEGER PRIMARY KEY, NetworkId INTEGER, RouteId TEXT, Measure REAL,
  FromDate DATETIME, ToDate DATETIME, Shape GEOMETRY);
INSERT INTO LRS_CalibrationPoint VALUES
(1, 1, 'R1', 0, '2000-01-01 00:00:00', NULL, '{"x":0,"y":0}'), (2, 1, 'R1', 1000, '2000-01-01 00:00:00', NULL, '{"x":1000,"y":0}'),
(3, 1, 'R1', 2000, '2000-01-01 00:00:00', NULL, '{"x":2000,"y":0}'), (4, 1, 'R1', 3000, '2000-01-01 00:00:00', NULL, '{"x":3000,"y":0}'),
(5, 1, 'R2', 0, '2000-01-01 00:00:00', NULL, '{"x":1000,"y":-500}'), (6, 1, 'R2', 500, '2000-01-01 00:00:00', NULL, '{"x":1000,"y":0}'),
(7, 1, 'R2', 1500, '2000-01-01 00:00:00', NULL, '{"x":2000,"y":0}'), (8, 1, 'R2', 2500, '2000-01-01 00:00:00', NULL, '{"x":2000,"y":1000}'),
(9, 1, 'R3', 3000, '2000-01-01 00:00:00', NULL, '{"x":3000,"y":0}'), (10, 1, 'R3', 4000, '2000-01-01 00:00:00', NULL, '{"x":4000,"y":0}'),
(11, 1, 'R4', 0, '2000-01-01 00:00:00', '2010-01-01 00:00:00', '{"x":0,"y":500}'),
(12, 1, 'R4', 1000, '2000-01-01 00:00:00', '2010-01-01 00:00:00', '{"x":1000,"y":500}'),
(13, 2, 'C1', 5000, '2000-01-01 00:00:00', NULL, '{"x":0,"y":0}'), (14, 2, 'C1', 7000, '2000-01-01 00:00:00', NULL, '{"x":2000,"y":0}'),
(15, 2, 'C2', 0, '2000-01-01 00:00:00', NULL, '{"x":2000,"y":0}'), (16, 2, 'C2', 2000, '2000-01-01 00:00:00', NULL, '{"x":4000,"y":0}'),
(17, 2, 'C3', 200, '2000-01-01 00:00:00', NULL, '{"x":1000,"y":-500}'), (18, 2, 'C3', 700, '2000-01-01 00:00:00', NULL, '{"x":1000,"y":0}'),
(19, 2, 'C4', 0, '2000-01-01 00:00:00', NULL, '{"x":2000,"y":0}'), (20, 2, 'C4', 1000, '2000-01-01 00:00:00', NULL, '{"x":2000,"y":1000}');

CREATE TABLE LRS_Redline (OBJECTID INTEGER PRIMARY KEY, RouteId TEXT, RouteName TEXT, FromMeasure REAL, ToMeasure REAL,
  EffectiveDate DATETIME, ActivityType INTEGER, NetworkId INTEGER, Shape GEOMETRY);
INSERT INTO LRS_Redline VALUES
(1, 'R5', 'SR-5 Spur', 0, 1000, '2024-01-01 00:00:00', 1, 1, '{"hasM":true,"paths":[[[3000,0,0],[3000,-1000,1000]]]}'),
(2, 'R3', 'I-10 East', 4000, 5000, '2024-01-01 00:00:00', 5, 1, '{"hasM":true,"paths":[[[4000,0,4000],[5000,0,5000]]]}');

CREATE TABLE LRSE_Crash (OBJECTID INTEGER PRIMARY KEY, EventId TEXT, RouteId TEXT, Measure REAL, FromDate DATETIME, ToDate DATETIME,
  LocError TEXT, Severity INTEGER, Shape GEOMETRY);
INSERT INTO LRSE_Crash VALUES
(1, 'CR-1', 'R1', 500, '2000-01-01 00:00:00', NULL, 'NO ERROR', 1, '{"x":500,"y":0}'),
(2, 'CR-2', 'R2', 1000, '2000-01-01 00:00:00', NULL, 'NO ERROR', 2, '{"x":1500,"y":0}'),
(3, 'CR-3', 'R1', 3500, '2000-01-01 00:00:00', NULL, 'ROUTE MEASURE NOT FOUND', 1, NULL),
(4, 'CR-4', 'R1', 1200, '2000-01-01 00:00:00', '2015-01-01 00:00:00', 'NO ERROR', 3, '{"x":1200,"y":0}');

CREATE TABLE LRSE_SpeedLimit (OBJECTID INTEGER PRIMARY KEY, EventId TEXT, RouteId TEXT, FromMeasure REAL, ToMeasure REAL,
  FromDate DATETIME, ToDate DATETIME, LocError TEXT, SpeedLimit INTEGER, Shape GEOMETRY);
INSERT INTO LRSE_SpeedLimit VALUES
(1, 'SL-1', 'R1', 0, 800, '2000-01-01 00:00:00', '2015-01-01 00:00:00', 'NO ERROR', 45, '{"hasM":true,"paths":[[[0,0,0],[800,0,800]]]}'),
(2, 'SL-1', 'R1', 0, 800, '2015-01-01 00:00:00', NULL, 'NO ERROR', 55, '{"hasM":true,"paths":[[[0,0,0],[800,0,800]]]}'),
(3, 'SL-2', 'R1', 1000, 2000, '2000-01-01 00:00:00', NULL, 'NO ERROR', 65, '{"hasM":true,"paths":[[[1000,0,1000],[2000,0,2000]]]}'),
(4, 'SL-3', 'R1', 1800, 3000, '2000-01-01 00:00:00', NULL, 'NO ERROR', 70, '{"hasM":true,"paths":[[[1800,0,1800],[2000,0,2000],[3000,0,3000]]]}'),
(5, 'SL-4', 'R2', 0, 1500, '2000-01-01 00:00:00', NULL, 'NO ERROR', 45, '{"hasM":true,"paths":[[[1000,-500,0],[1000,0,500],[2000,0,1500]]]}'),
(6, 'SL-5', 'R2', 2000, 3000, '2000-01-01 00:00:00', NULL, 'PARTIAL MATCH FOR THE TO-MEASURE', 50, '{"hasM":true,"paths":[[[2000,500,2000],[2000,1000,2500]]]}'),
(7, 'SL-6', 'R3', 3000, 4000, '2000-01-01 00:00:00', NULL, 'NO ERROR', 70, '{"hasM":true,"paths":[[[3000,0,3000],[4000,0,4000]]]}');

CREATE TABLE LRSE_Station (OBJECTID INTEGER PRIMARY KEY, EventId TEXT, RouteId TEXT, Measure REAL, FromDate DATETIME, ToDate DATETIME,
  LocError TEXT, AheadStation TEXT, BackStation TEXT, StationDirection TEXT, Shape GEOMETRY);
INSERT INTO LRSE_Station VALUES
(1, 'ST-1', 'R1', 0, '2000-01-01 00:00:00', NULL, 'NO ERROR', '100+00', NULL, 'I', '{"x":0,"y":0}'),
(2, 'ST-2', 'R1', 2000, '2000-01-01 00:00:00', NULL, 'NO ERROR', '200+00', '120+00', 'I', '{"x":2000,"y":0}'),
(3, 'ST-3', 'R2', 2500, '2000-01-01 00:00:00', NULL, 'NO ERROR', '0+00', NULL, 'D', '{"x":2000,"y":1000}');

CREATE TABLE LRSI_Intersection (OBJECTID INTEGER PRIMARY KEY, IntersectionId TEXT, IntersectionName TEXT, RouteId TEXT, Measure REAL,
  FromDate DATETIME, ToDate DATETIME, Shape GEOMETRY);
INSERT INTO LRSI_Intersection VALUES
(1, 'I-1', 'I-10 & US-90', 'R1', 1000, '2000-01-01 00:00:00', NULL, '{"x":1000,"y":0}'),
(2, 'I-1', 'I-10 & US-90', 'R2', 500, '2000-01-01 00:00:00', NULL, '{"x":1000,"y":0}'),
(3, 'I-2', 'I-10 & US-90', 'R1', 2000, '2000-01-01 00:00:00', NULL, '{"x":2000,"y":0}'),
(4, 'I-2', 'I-10 & US-90', 'R2', 1500, '2000-01-01 00:00:00', NULL, '{"x":2000,"y":0}');

CREATE TABLE Landmark (OBJECTID INTEGER PRIMARY KEY, Name TEXT, Shape GEOMETRY);
INSERT INTO Landmark VALUES (1, 'City Hall', '{"x":500,"y":200}'), (2, 'River Bridge', '{"x":2500,"y":-100}');

CREATE TABLE District (OBJECTID INTEGER PRIMARY KEY, DistrictId INTEGER, Name TEXT);
INSERT INTO District VALUES (1, 1, 'North'), (2, 2, 'South');
