using System;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods
{
  /// <summary>
  /// Linear unit conversions.
  /// </summary>
  public static class UnitExtensionMethods
  {
    /// <summary>
    /// Converts a length between linear units; angular or unknown units leave the value unchanged.
    /// </summary>
    public static double ConvertUnits(this double value, esriUnits fromUnits, esriUnits toUnits)
    {
      if (fromUnits == toUnits) return value;
      double fromFactor = MetersPerUnit(fromUnits), toFactor = MetersPerUnit(toUnits);
      if (double.IsNaN(fromFactor) || double.IsNaN(toFactor)) return value;
      return value * fromFactor / toFactor;
    }

    /// <summary>
    /// The units of the coordinates of the spatial reference: decimal degrees for a geographic one,
    /// feet or meters for a projected one (after its name), unknown otherwise.
    /// </summary>
    public static esriUnits GetCoordinateUnits(this ISpatialReference spatialReference)
    {
      if (spatialReference is IGeographicCoordinateSystem) return esriUnits.esriDecimalDegrees;
      if (spatialReference is IProjectedCoordinateSystem)
      {
        string name = spatialReference.Name ?? "";
        return name.IndexOf("feet", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("foot", StringComparison.OrdinalIgnoreCase) >= 0
          ? esriUnits.esriFeet
          : esriUnits.esriMeters;
      }
      return esriUnits.esriUnknownUnits;
    }

    private static double MetersPerUnit(esriUnits units)
    {
      switch (units)
      {
        case esriUnits.esriInches: return 0.0254;
        case esriUnits.esriPoints: return 0.0254 / 72;
        case esriUnits.esriFeet: return 0.3048;
        case esriUnits.esriYards: return 0.9144;
        case esriUnits.esriMiles: return 1609.344;
        case esriUnits.esriNauticalMiles: return 1852;
        case esriUnits.esriMillimeters: return 0.001;
        case esriUnits.esriCentimeters: return 0.01;
        case esriUnits.esriDecimeters: return 0.1;
        case esriUnits.esriMeters: return 1;
        case esriUnits.esriKilometers: return 1000;
        default: return double.NaN;
      }
    }
  }
}
