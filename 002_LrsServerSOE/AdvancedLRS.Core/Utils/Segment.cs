using System;

namespace ESRI.Solutions.AdvancedLRS.Core.Utils
{
  /// <summary>
  /// A measure interval along a route; sorts by from measure, then to measure.
  /// </summary>
  public class Segment : IComparable<Segment>
  {
    public double FromMeasure { get; set; }
    public double ToMeasure { get; set; }

    public Segment()
    {
    }

    public Segment(double fromMeasure, double toMeasure)
    {
      FromMeasure = fromMeasure;
      ToMeasure = toMeasure;
    }

    public int CompareTo(Segment other)
    {
      if (other == null) return 1;
      int compared = FromMeasure.CompareTo(other.FromMeasure);
      return compared != 0 ? compared : ToMeasure.CompareTo(other.ToMeasure);
    }
  }
}
