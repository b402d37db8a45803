/*
 * Groups the configurable field names of the redline, centerline and calibration point feature
 * classes, each with a fixed default. RedlineFeatureCache resolves the Redline names against its
 * feature class.
 */
namespace ESRI.Solutions.AdvancedLRS.Core.FieldNames
{
  /// <summary>
  /// The field names of the LRS feature classes (redlines, centerlines and calibration points).
  /// </summary>
  public class LrsFieldNames
  {
    /// <summary>
    /// Each group starts out holding its defaults, so a single name can be changed without
    /// assigning a new group.
    /// </summary>
    public RedlineFieldNames Redline { get; set; } = new RedlineFieldNames();
    public CenterlineFieldNames Centerline { get; set; } = new CenterlineFieldNames();
    public CalibrationPointFieldNames CalibrationPoint { get; set; } = new CalibrationPointFieldNames();
  }

  /// <summary>
  /// RedlineFeatureCache reads only five of these; RouteName and ActivityType are not queried
  /// there.
  /// </summary>
  public class RedlineFieldNames
  {
    public string RouteId { get; set; } = "RouteId";
    public string RouteName { get; set; } = "RouteName";
    public string FromMeasure { get; set; } = "FromMeasure";
    public string ToMeasure { get; set; } = "ToMeasure";
    public string EffectiveDate { get; set; } = "EffectiveDate";
    public string ActivityType { get; set; } = "ActivityType";
    public string NetworkId { get; set; } = "NetworkId";
  }

  public class CenterlineFieldNames
  {
    public string RoadwayId { get; set; } = "RoadwayId";
  }

  public class CalibrationPointFieldNames
  {
    public string RouteId { get; set; } = "RouteId";
    public string NetworkId { get; set; } = "NetworkId";
    public string FromDate { get; set; } = "FromDate";
    public string ToDate { get; set; } = "ToDate";
    public string Measure { get; set; } = "Measure";
  }
}
