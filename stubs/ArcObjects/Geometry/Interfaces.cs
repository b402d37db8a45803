// Stand-in for ArcGIS (ArcObjects Geometry): the geometry and spatial reference interfaces that the LRS server extension and its core library call.
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Geometry
{
  /// <summary>
  /// Only some members of the ArcObjects enum are listed, with the same values. ArcObjects also has
  /// others, such as esriGeometryNull (0) and esriGeometryAny (7), so a value outside this list has
  /// no name here.
  /// </summary>
  public enum esriGeometryType
  {
    esriGeometryPoint = 1,
    esriGeometryMultipoint = 2,
    esriGeometryPolyline = 3,
    esriGeometryPolygon = 4,
    esriGeometryEnvelope = 5,
    esriGeometryPath = 6,
    esriGeometryLine = 13,
  }

  public enum esriGeometryDimension
  {
    esriGeometry0Dimension = 1,
    esriGeometry1Dimension = 2,
    esriGeometry2Dimension = 4,
  }

  /// <summary>
  /// ArcObjects also defines tangent extensions, such as esriExtendTangentAtFrom. This stub names
  /// only esriNoExtension, so callers can ask for no extension beyond the ends of a curve.
  /// </summary>
  public enum esriSegmentExtension
  {
    esriNoExtension = 0,
  }

  public enum esriSRToleranceEnum
  {
    esriSRToleranceOK = 0,
    esriSRToleranceIsNaN = 1,
  }

  public partial interface ISpatialReference
  {
    int FactoryCode { get; }
    string Name { get; }
  }

  public partial interface IGeographicCoordinateSystem : ISpatialReference { }
  public partial interface IProjectedCoordinateSystem : ISpatialReference { }
  public partial interface IUnknownCoordinateSystem : ISpatialReference { }

  public partial interface ISpatialReferenceResolution
  {
    double get_XYResolution(bool standardUnits);
    double MResolution { get; set; }
  }

  public partial interface ISpatialReferenceTolerance
  {
    double XYTolerance { get; set; }
    double MTolerance { get; set; }
    esriSRToleranceEnum XYToleranceValid { get; }
    esriSRToleranceEnum MToleranceValid { get; }
  }

  public partial interface IESRISpatialReferenceGEN
  {
    void ExportToESRISpatialReference(out string buffer, out int bytes);
  }

  public partial interface IGeometry
  {
    esriGeometryType GeometryType { get; }
    ISpatialReference SpatialReference { get; set; }
    bool IsEmpty { get; }
    IEnvelope Envelope { get; }
    void Project(ISpatialReference newReferenceSystem);
    IGeometry Clone();
  }

  public partial interface IPoint : IGeometry
  {
    double X { get; set; }
    double Y { get; set; }
    double Z { get; set; }
    double M { get; set; }
    new IPoint Clone();
  }

  public partial interface IEnvelope : IGeometry
  {
    void Expand(double dx, double dy, bool asRatio);
  }

  public partial interface IMultipoint : IGeometry { }

  public partial interface ICurve : IGeometry
  {
    double Length { get; }
    IPoint FromPoint { get; set; }
    IPoint ToPoint { get; set; }
    void QueryPoint(esriSegmentExtension extension, double distanceAlongCurve, bool asRatio, IPoint outPoint);
    void QueryPointAndDistance(esriSegmentExtension extension, IPoint inPoint, bool asRatio, IPoint outPoint,
      ref double distanceAlongCurve, ref double distanceFromCurve, ref bool bRightSide);
    void ReverseOrientation();
  }

  public partial interface ICurve3 : ICurve
  {
    void QueryPointsAndDistances(esriSegmentExtension extension, double searchRadius, IPoint inPoint, bool asRatio,
      ref double distanceAlongCurve, out IEnumPointAndDistance pointsAndDistances);
  }

  public partial interface IEnumPointAndDistance
  {
    void Reset();
    void QueryNext(IPoint outPoint, out double distanceAlongCurve, out double distanceFromCurve);
  }

  public partial interface ILine : ICurve { }
  public partial interface IPath : ICurve { }

  public partial interface IPolycurve : ICurve
  {
    void Densify(double maxSegmentLength, double maxDeviation);
    void Generalize(double maxAllowableOffset);
  }

  public partial interface IPolyline : IPolycurve { }

  public partial interface IPointCollection
  {
    int PointCount { get; }
    IndexedProperty<IPoint> Point { get; }
    IPoint get_Point(int index);
    void AddPoint(IPoint inPoint);
    void QueryPoint(int index, IPoint outPoint);
  }

  public partial interface IGeometryCollection
  {
    int GeometryCount { get; }
    IndexedProperty<IGeometry> Geometry { get; }
    IGeometry get_Geometry(int index);
    void AddGeometry(IGeometry inGeometry);
    void AddGeometryCollection(IGeometryCollection newGeometries);
  }

  public partial interface IMAware
  {
    bool MAware { get; set; }
    bool MSimple { get; }
    void DropMs();
  }

  public partial interface IZAware
  {
    bool ZAware { get; set; }
  }

  public partial interface IZ
  {
    void SetConstantZ(double zLevel);
  }

  public partial interface IMSegmentation
  {
    double MMin { get; }
    double MMax { get; }
    IGeometryCollection GetPointsAtM(double m, double lateralOffset);
    IGeometryCollection GetSubcurveBetweenMs(double fromM, double toM);
  }

  public partial interface IMSegmentation2 : IMSegmentation { }

  public partial interface ITopologicalOperator
  {
    IGeometry Buffer(double distance);
    void Simplify();
    IGeometry Intersect(IGeometry other, esriGeometryDimension resultDimension);
  }

  public partial interface IRelationalOperator
  {
    bool Disjoint(IGeometry other);
  }
}
