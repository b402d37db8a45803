namespace ESRI.Solutions.AdvancedLRS.Core.Utils
{
  /// <summary>
  /// A pair of from and to measures.
  /// </summary>
  public class MeasureRange
  {
    public double From { get; }
    public double To { get; }

    public MeasureRange(double from, double to)
    {
      From = from;
      To = to;
    }
  }
}
