/*
 * A pair of from/to route ids naming a line route range.
 */
namespace ESRI.Solutions.LRSServer.Editing
{
  internal class RouteRange
  {
    public string FromRouteId { get; set; }
    public string ToRouteId { get; set; }
  }
}
