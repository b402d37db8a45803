// Stand-in for ArcGIS (ArcObjects Location): the route event source interfaces that the LRS server extension recognises.
using System;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Location
{
  public partial interface IRouteEventSource
  {
    IRouteLocator RouteLocator { get; }
    ITable EventTable { get; }
    IRouteEventProperties EventProperties { get; }
  }

  public partial interface IRouteLocator
  {
    IFeatureClass RouteFeatureClass { get; }
  }

  public partial interface IRouteEventProperties { }

  public partial interface IRouteMultiMeasureEventProperties : IRouteEventProperties
  {
    DateTime? TemporalViewDate { get; }
  }
}
