using System;

namespace ESRI.Solutions.AdvancedLRS.Core.Utils
{
  /// <summary>
  /// A measure range on one route; equal when route ID and both measures are equal, so it can key a dictionary.
  /// </summary>
  public class RouteMeasure : MeasureRange
  {
    public string RouteId { get; }

    public RouteMeasure(string routeId, double from, double to) : base(from, to)
    {
      RouteId = routeId;
    }

    public override bool Equals(object obj)
    {
      return obj is RouteMeasure other && RouteId == other.RouteId && From.Equals(other.From) && To.Equals(other.To);
    }

    public override int GetHashCode()
    {
      return HashCode.Combine(RouteId, From, To);
    }
  }
}
