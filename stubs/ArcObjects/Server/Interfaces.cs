// Stand-in for ArcGIS (ArcGIS Server): the server object extension interfaces that the host calls.
namespace ESRI.ArcGIS.Server
{
  public partial interface IServerObjectHelper
  {
    object ServerObject { get; }
  }

  public partial interface IServerObjectExtension
  {
    void Init(IServerObjectHelper pSOH);
    void Shutdown();
  }
}
