using System;

namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// A lock on a route of a network (on its events in one event feature class when EventFeatureClass is set),
  /// held by a user for a version. A record of the LRS locks table; ObjectId is -1 until it is stored.
  /// </summary>
  public class RouteLock
  {
    public int ObjectId { get; set; } = -1;
    public int NetworkId { get; set; }
    public string RouteId { get; set; }
    public string EventFeatureClass { get; set; }
    public string LockUser { get; set; }
    public string LockVersion { get; set; }
    public DateTime LockDateTime { get; set; }
  }
}
