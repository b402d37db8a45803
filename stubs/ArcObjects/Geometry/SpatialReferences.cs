// Stand-in for ArcGIS (ArcObjects Geometry): spatial references with a well-known id, xy/m tolerance and resolution.
namespace ESRI.ArcGIS.Geometry
{
  /// <summary>What the stand-in's spatial references hold: a well-known id, a name, tolerances and resolutions.</summary>
  public abstract class SpatialReferenceBase : ISpatialReference, ISpatialReferenceResolution, ISpatialReferenceTolerance, IESRISpatialReferenceGEN
  {
    protected SpatialReferenceBase(int factoryCode, string name, double xyResolution, double xyTolerance)
    {
      FactoryCode = factoryCode;
      Name = name;
      XYResolution = xyResolution;
      XYTolerance = xyTolerance;
      MResolution = 0.0001;
      MTolerance = 0.001;
    }

    public int FactoryCode { get; }
    public string Name { get; }
    public double XYTolerance { get; set; }
    public double MTolerance { get; set; }
    public double MResolution { get; set; }
    internal double XYResolution { get; set; }
    public double get_XYResolution(bool standardUnits) { return XYResolution; }
    public esriSRToleranceEnum XYToleranceValid => double.IsNaN(XYTolerance) ? esriSRToleranceEnum.esriSRToleranceIsNaN : esriSRToleranceEnum.esriSRToleranceOK;
    public esriSRToleranceEnum MToleranceValid => double.IsNaN(MTolerance) ? esriSRToleranceEnum.esriSRToleranceIsNaN : esriSRToleranceEnum.esriSRToleranceOK;

    /// <summary>The stand-in holds no coordinate system definitions: the text names the system only.</summary>
    public void ExportToESRISpatialReference(out string buffer, out int bytes)
    {
      buffer = (this is IGeographicCoordinateSystem ? "GEOGCS" : this is IProjectedCoordinateSystem ? "PROJCS" : "UNKNOWN") + "[\"" + Name + "\"]";
      bytes = buffer.Length;
    }
  }

  public class ProjectedCoordinateSystemClass : SpatialReferenceBase, IProjectedCoordinateSystem
  {
    public ProjectedCoordinateSystemClass(int wkid) : base(wkid, "WKID " + wkid, 0.0001, 0.001) { }
  }

  public class GeographicCoordinateSystemClass : SpatialReferenceBase, IGeographicCoordinateSystem
  {
    public GeographicCoordinateSystemClass(int wkid) : base(wkid, "WKID " + wkid, 1e-9, 8.983152841195215e-9) { }
  }

  public class UnknownCoordinateSystemClass : SpatialReferenceBase, IUnknownCoordinateSystem
  {
    public UnknownCoordinateSystemClass() : base(0, "Unknown", 0.0001, 0.001) { }
  }

  /// <summary>Creates spatial references by well-known id: 4000-4999 geographic, other positive ids projected, others an IUnknownCoordinateSystem.</summary>
  public partial class SpatialReferenceEnvironmentClass
  {
    public ISpatialReference CreateSpatialReference(int wkid)
    {
      if (wkid <= 0) return new UnknownCoordinateSystemClass();
      if (wkid >= 4000 && wkid < 5000) return new GeographicCoordinateSystemClass(wkid);
      return new ProjectedCoordinateSystemClass(wkid);
    }
  }
}
