// Stand-in for ArcGIS (ArcObjects Geodatabase): members that the LRS model of the core library calls beyond the declarations of the other files.
namespace ESRI.ArcGIS.Geodatabase
{
  public partial interface IDatabaseConnectionInfo2
  {
    /// <summary>The current date and time of the database server; a local database tells the local time.</summary>
    object ConnectionCurrentDateTime => System.DateTime.Now;
  }
}
