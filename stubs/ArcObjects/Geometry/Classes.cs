// Stand-in for ArcGIS (ArcObjects Geometry): the geometry classes that the LRS server extension and its core library create.
using System;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Geometry
{
  public partial class PointClass : IPoint, IMAware, IZAware, IProximityOperator, IRelationalOperator, ITopologicalOperator
  {
    public double X { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public double Y { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public double Z { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public double M { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void PutCoords(double x, double y) { throw new NotImplementedException(); }
    public IPoint Clone() { throw new NotImplementedException(); }
    public esriGeometryType GeometryType { get { throw new NotImplementedException(); } }
    public ISpatialReference SpatialReference { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool IsEmpty { get { throw new NotImplementedException(); } }
    public IEnvelope Envelope { get { throw new NotImplementedException(); } }
    public void SetEmpty() { throw new NotImplementedException(); }
    public void Project(ISpatialReference newReferenceSystem) { throw new NotImplementedException(); }
    public bool MAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool MSimple { get { throw new NotImplementedException(); } }
    public void DropMs() { throw new NotImplementedException(); }
    public bool ZAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public double ReturnDistance(IGeometry other) { throw new NotImplementedException(); }
    public IPoint ReturnNearestPoint(IPoint p, esriSegmentExtension extension) { throw new NotImplementedException(); }
    public bool Disjoint(IGeometry other) { throw new NotImplementedException(); }
    public bool Equals(IGeometry other) { throw new NotImplementedException(); }
    public bool Within(IGeometry other) { throw new NotImplementedException(); }
    public bool Contains(IGeometry other) { throw new NotImplementedException(); }
    public IGeometry Buffer(double distance) { throw new NotImplementedException(); }
    public void Simplify() { throw new NotImplementedException(); }
    public IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension) { throw new NotImplementedException(); }
    public IGeometry Union(IGeometry other) { throw new NotImplementedException(); }
    public IGeometry Difference(IGeometry other) { throw new NotImplementedException(); }
    IGeometry IGeometry.Clone() { throw new NotImplementedException(); }
  }

  public partial class MultipointClass : IMultipoint, IPointCollection, IMAware, IZAware, IZ, IProximityOperator, IRelationalOperator, ITopologicalOperator
  {
    public esriGeometryType GeometryType { get { throw new NotImplementedException(); } }
    public ISpatialReference SpatialReference { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool IsEmpty { get { throw new NotImplementedException(); } }
    public IEnvelope Envelope { get { throw new NotImplementedException(); } }
    public void SetEmpty() { throw new NotImplementedException(); }
    public void Project(ISpatialReference newReferenceSystem) { throw new NotImplementedException(); }
    public IGeometry Clone() { throw new NotImplementedException(); }
    public int PointCount { get { throw new NotImplementedException(); } }
    public IndexedProperty<IPoint> Point { get { throw new NotImplementedException(); } }
    public IPoint get_Point(int index) { throw new NotImplementedException(); }
    public void AddPoint(IPoint inPoint) { throw new NotImplementedException(); }
    public void QueryPoint(int index, IPoint outPoint) { throw new NotImplementedException(); }
    public bool MAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool MSimple { get { throw new NotImplementedException(); } }
    public void DropMs() { throw new NotImplementedException(); }
    public bool ZAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void SetConstantZ(double zLevel) { throw new NotImplementedException(); }
    public double ReturnDistance(IGeometry other) { throw new NotImplementedException(); }
    public IPoint ReturnNearestPoint(IPoint p, esriSegmentExtension extension) { throw new NotImplementedException(); }
    public bool Disjoint(IGeometry other) { throw new NotImplementedException(); }
    public bool Equals(IGeometry other) { throw new NotImplementedException(); }
    public bool Within(IGeometry other) { throw new NotImplementedException(); }
    public bool Contains(IGeometry other) { throw new NotImplementedException(); }
    public IGeometry Buffer(double distance) { throw new NotImplementedException(); }
    public void Simplify() { throw new NotImplementedException(); }
    public IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension) { throw new NotImplementedException(); }
    public IGeometry Union(IGeometry other) { throw new NotImplementedException(); }
    public IGeometry Difference(IGeometry other) { throw new NotImplementedException(); }
  }

  public partial class PathClass : IPath, ICurve3, IPointCollection, IMAware, IZAware, IZ
  {
    public double Length { get { throw new NotImplementedException(); } }
    public IPoint FromPoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public IPoint ToPoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint) { throw new NotImplementedException(); }
    public void QueryPointAndDistance(esriSegmentExtension extension, IPoint inPoint, bool asRatio, IPoint outPoint, ref double distanceAlongCurve, ref double distanceFromCurve, ref bool bRightSide) { throw new NotImplementedException(); }
    public void ReverseOrientation() { throw new NotImplementedException(); }
    public esriGeometryType GeometryType { get { throw new NotImplementedException(); } }
    public ISpatialReference SpatialReference { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool IsEmpty { get { throw new NotImplementedException(); } }
    public IEnvelope Envelope { get { throw new NotImplementedException(); } }
    public void SetEmpty() { throw new NotImplementedException(); }
    public void Project(ISpatialReference newReferenceSystem) { throw new NotImplementedException(); }
    public IGeometry Clone() { throw new NotImplementedException(); }
    public void QueryPointsAndDistances(esriSegmentExtension extension, double searchRadius, IPoint inPoint, bool asRatio, ref double distanceAlongCurve, out IEnumPointAndDistance pointsAndDistances) { throw new NotImplementedException(); }
    public int PointCount { get { throw new NotImplementedException(); } }
    public IndexedProperty<IPoint> Point { get { throw new NotImplementedException(); } }
    public IPoint get_Point(int index) { throw new NotImplementedException(); }
    public void AddPoint(IPoint inPoint) { throw new NotImplementedException(); }
    public void QueryPoint(int index, IPoint outPoint) { throw new NotImplementedException(); }
    public bool MAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool MSimple { get { throw new NotImplementedException(); } }
    public void DropMs() { throw new NotImplementedException(); }
    public bool ZAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void SetConstantZ(double zLevel) { throw new NotImplementedException(); }
  }

  public partial class LineClass : ILine, IMAware, IZAware
  {
    public double Length { get { throw new NotImplementedException(); } }
    public IPoint FromPoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public IPoint ToPoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint) { throw new NotImplementedException(); }
    public void QueryPointAndDistance(esriSegmentExtension extension, IPoint inPoint, bool asRatio, IPoint outPoint, ref double distanceAlongCurve, ref double distanceFromCurve, ref bool bRightSide) { throw new NotImplementedException(); }
    public void ReverseOrientation() { throw new NotImplementedException(); }
    public esriGeometryType GeometryType { get { throw new NotImplementedException(); } }
    public ISpatialReference SpatialReference { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool IsEmpty { get { throw new NotImplementedException(); } }
    public IEnvelope Envelope { get { throw new NotImplementedException(); } }
    public void SetEmpty() { throw new NotImplementedException(); }
    public void Project(ISpatialReference newReferenceSystem) { throw new NotImplementedException(); }
    public IGeometry Clone() { throw new NotImplementedException(); }
    public bool MAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool MSimple { get { throw new NotImplementedException(); } }
    public void DropMs() { throw new NotImplementedException(); }
    public bool ZAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
  }

  public partial class PolylineClass : IPolyline, ICurve3, IGeometryCollection, IPointCollection, IMAware, IMSegmentation2, IZAware, IZ, IProximityOperator, IRelationalOperator, ITopologicalOperator
  {
    public void Densify(double maxSegmentLength, double maxDeviation) { throw new NotImplementedException(); }
    public void Generalize(double maxAllowableOffset) { throw new NotImplementedException(); }
    public double Length { get { throw new NotImplementedException(); } }
    public IPoint FromPoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public IPoint ToPoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint) { throw new NotImplementedException(); }
    public void QueryPointAndDistance(esriSegmentExtension extension, IPoint inPoint, bool asRatio, IPoint outPoint, ref double distanceAlongCurve, ref double distanceFromCurve, ref bool bRightSide) { throw new NotImplementedException(); }
    public void ReverseOrientation() { throw new NotImplementedException(); }
    public esriGeometryType GeometryType { get { throw new NotImplementedException(); } }
    public ISpatialReference SpatialReference { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool IsEmpty { get { throw new NotImplementedException(); } }
    public IEnvelope Envelope { get { throw new NotImplementedException(); } }
    public void SetEmpty() { throw new NotImplementedException(); }
    public void Project(ISpatialReference newReferenceSystem) { throw new NotImplementedException(); }
    public IGeometry Clone() { throw new NotImplementedException(); }
    public void QueryPointsAndDistances(esriSegmentExtension extension, double searchRadius, IPoint inPoint, bool asRatio, ref double distanceAlongCurve, out IEnumPointAndDistance pointsAndDistances) { throw new NotImplementedException(); }
    public int GeometryCount { get { throw new NotImplementedException(); } }
    public IndexedProperty<IGeometry> Geometry { get { throw new NotImplementedException(); } }
    public IGeometry get_Geometry(int index) { throw new NotImplementedException(); }
    public void AddGeometry(IGeometry inGeometry) { throw new NotImplementedException(); }
    public void AddGeometryCollection(IGeometryCollection newGeometries) { throw new NotImplementedException(); }
    public void RemoveGeometries(int index, int count) { throw new NotImplementedException(); }
    public int PointCount { get { throw new NotImplementedException(); } }
    public IndexedProperty<IPoint> Point { get { throw new NotImplementedException(); } }
    public IPoint get_Point(int index) { throw new NotImplementedException(); }
    public void AddPoint(IPoint inPoint) { throw new NotImplementedException(); }
    public void QueryPoint(int index, IPoint outPoint) { throw new NotImplementedException(); }
    public bool MAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool MSimple { get { throw new NotImplementedException(); } }
    public void DropMs() { throw new NotImplementedException(); }
    public double MMin { get { throw new NotImplementedException(); } }
    public double MMax { get { throw new NotImplementedException(); } }
    public IGeometryCollection GetPointsAtM(double m, double lateralOffset) { throw new NotImplementedException(); }
    public IGeometryCollection GetSubcurveBetweenMs(double fromM, double toM) { throw new NotImplementedException(); }
    public bool ZAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void SetConstantZ(double zLevel) { throw new NotImplementedException(); }
    public double ReturnDistance(IGeometry other) { throw new NotImplementedException(); }
    public IPoint ReturnNearestPoint(IPoint p, esriSegmentExtension extension) { throw new NotImplementedException(); }
    public bool Disjoint(IGeometry other) { throw new NotImplementedException(); }
    public bool Equals(IGeometry other) { throw new NotImplementedException(); }
    public bool Within(IGeometry other) { throw new NotImplementedException(); }
    public bool Contains(IGeometry other) { throw new NotImplementedException(); }
    public IGeometry Buffer(double distance) { throw new NotImplementedException(); }
    public void Simplify() { throw new NotImplementedException(); }
    public IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension) { throw new NotImplementedException(); }
    public IGeometry Union(IGeometry other) { throw new NotImplementedException(); }
    public IGeometry Difference(IGeometry other) { throw new NotImplementedException(); }
  }

  public partial class PolygonClass : IPolygon, IGeometryCollection, IPointCollection, IMAware, IZAware, IZ, IProximityOperator, IRelationalOperator, ITopologicalOperator
  {
    public void Densify(double maxSegmentLength, double maxDeviation) { throw new NotImplementedException(); }
    public void Generalize(double maxAllowableOffset) { throw new NotImplementedException(); }
    public double Length { get { throw new NotImplementedException(); } }
    public IPoint FromPoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public IPoint ToPoint { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint) { throw new NotImplementedException(); }
    public void QueryPointAndDistance(esriSegmentExtension extension, IPoint inPoint, bool asRatio, IPoint outPoint, ref double distanceAlongCurve, ref double distanceFromCurve, ref bool bRightSide) { throw new NotImplementedException(); }
    public void ReverseOrientation() { throw new NotImplementedException(); }
    public esriGeometryType GeometryType { get { throw new NotImplementedException(); } }
    public ISpatialReference SpatialReference { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool IsEmpty { get { throw new NotImplementedException(); } }
    public IEnvelope Envelope { get { throw new NotImplementedException(); } }
    public void SetEmpty() { throw new NotImplementedException(); }
    public void Project(ISpatialReference newReferenceSystem) { throw new NotImplementedException(); }
    public IGeometry Clone() { throw new NotImplementedException(); }
    public int GeometryCount { get { throw new NotImplementedException(); } }
    public IndexedProperty<IGeometry> Geometry { get { throw new NotImplementedException(); } }
    public IGeometry get_Geometry(int index) { throw new NotImplementedException(); }
    public void AddGeometry(IGeometry inGeometry) { throw new NotImplementedException(); }
    public void AddGeometryCollection(IGeometryCollection newGeometries) { throw new NotImplementedException(); }
    public void RemoveGeometries(int index, int count) { throw new NotImplementedException(); }
    public int PointCount { get { throw new NotImplementedException(); } }
    public IndexedProperty<IPoint> Point { get { throw new NotImplementedException(); } }
    public IPoint get_Point(int index) { throw new NotImplementedException(); }
    public void AddPoint(IPoint inPoint) { throw new NotImplementedException(); }
    public void QueryPoint(int index, IPoint outPoint) { throw new NotImplementedException(); }
    public bool MAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool MSimple { get { throw new NotImplementedException(); } }
    public void DropMs() { throw new NotImplementedException(); }
    public bool ZAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void SetConstantZ(double zLevel) { throw new NotImplementedException(); }
    public double ReturnDistance(IGeometry other) { throw new NotImplementedException(); }
    public IPoint ReturnNearestPoint(IPoint p, esriSegmentExtension extension) { throw new NotImplementedException(); }
    public bool Disjoint(IGeometry other) { throw new NotImplementedException(); }
    public bool Equals(IGeometry other) { throw new NotImplementedException(); }
    public bool Within(IGeometry other) { throw new NotImplementedException(); }
    public bool Contains(IGeometry other) { throw new NotImplementedException(); }
    public IGeometry Buffer(double distance) { throw new NotImplementedException(); }
    public void Simplify() { throw new NotImplementedException(); }
    public IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension) { throw new NotImplementedException(); }
    public IGeometry Union(IGeometry other) { throw new NotImplementedException(); }
    public IGeometry Difference(IGeometry other) { throw new NotImplementedException(); }
  }

  public partial class EnvelopeClass : IEnvelope, IMAware, IZAware, IRelationalOperator
  {
    public double XMin { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public double YMin { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public double XMax { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public double YMax { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public void Expand(double dx, double dy, bool asRatio) { throw new NotImplementedException(); }
    public esriGeometryType GeometryType { get { throw new NotImplementedException(); } }
    public ISpatialReference SpatialReference { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool IsEmpty { get { throw new NotImplementedException(); } }
    public IEnvelope Envelope { get { throw new NotImplementedException(); } }
    public void SetEmpty() { throw new NotImplementedException(); }
    public void Project(ISpatialReference newReferenceSystem) { throw new NotImplementedException(); }
    public IGeometry Clone() { throw new NotImplementedException(); }
    public bool MAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool MSimple { get { throw new NotImplementedException(); } }
    public void DropMs() { throw new NotImplementedException(); }
    public bool ZAware { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
    public bool Disjoint(IGeometry other) { throw new NotImplementedException(); }
    public bool Equals(IGeometry other) { throw new NotImplementedException(); }
    public bool Within(IGeometry other) { throw new NotImplementedException(); }
    public bool Contains(IGeometry other) { throw new NotImplementedException(); }
  }

  /// <summary>Creates spatial references by well-known id: 4326 geographic, other known ids projected, unknown ones an IUnknownCoordinateSystem.</summary>
  public partial class SpatialReferenceEnvironmentClass
  {
    public ISpatialReference CreateSpatialReference(int wkid) { throw new NotImplementedException(); }
  }
}
