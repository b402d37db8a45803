namespace ESRI.Solutions.AdvancedLRS.Core.Model
{
  /// <summary>
  /// A field of the network feature class that is part of the route ID.
  /// </summary>
  public class RouteFieldName
  {
    public string Name { get; set; }
  }
}
