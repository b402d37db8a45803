/*
 * Caches redline features keyed by route ID. The base class's Load and Get build batched where
 * clauses on IdFieldName and call Query, which reads the matching features and passes each one to
 * AddRecordToCache. The constructor sets IdFieldName and IsStringId before any load, because both
 * shape those clauses. This query does not apply TemporalViewDate, so redlines of every effective
 * date are cached.
 */
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.FieldNames;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.Cache
{
  /// <summary>
  /// The redlines of the LRS by route ID.
  /// </summary>
  public class RedlineFeatureCache : IdBasedRecordCache<Redline>
  {
    private readonly IFeatureClass _featureClass;
    private readonly FieldInfo _routeIdField;
    private readonly FieldInfo _networkIdField;
    private readonly FieldInfo _fromMeasureField;
    private readonly FieldInfo _toMeasureField;
    private readonly FieldInfo _effectiveDateField;

    /// <summary>
    /// Resolves each configured redline field name against the feature class. IsStringId is true
    /// only for text, GUID or global ID route IDs, and it decides whether values are quoted in the
    /// IN clauses.
    /// </summary>
    public RedlineFeatureCache(Lrs lrs, IFeatureClass redlineFeatureClass)
    {
      _featureClass = redlineFeatureClass;
      RedlineFieldNames names = lrs.FieldNames.Redline;
      IFields fields = redlineFeatureClass.Fields;
      _routeIdField = new FieldInfo(names.RouteId, fields);
      _networkIdField = new FieldInfo(names.NetworkId, fields);
      _fromMeasureField = new FieldInfo(names.FromMeasure, fields);
      _toMeasureField = new FieldInfo(names.ToMeasure, fields);
      _effectiveDateField = new FieldInfo(names.EffectiveDate, fields);

      IdFieldName = _routeIdField.Name;
      IsStringId = fields.IsStringFieldType(IdFieldName);
    }

    protected override void Query(string whereClause)
    {
      IQueryFilter filter = new QueryFilterClass { WhereClause = whereClause };
      filter.SubFields = FieldInfo.GetPresentFields(_routeIdField, _networkIdField, _fromMeasureField, _toMeasureField, _effectiveDateField);
      // The object ID and shape fields are added because the loop reads feature.OID and
      // feature.Shape.
      filter.AddFields(_featureClass.OIDFieldName, _featureClass.ShapeFieldName);

      using (var releaser = new ComReleaser())
      {
        // A non-recycling cursor returns a new feature object for each row, so the Shape kept in
        // each Redline stays valid after the cursor moves on.
        IFeatureCursor cursor = _featureClass.Search(filter, false);
        releaser.ManageLifetime(cursor);

        IFeature feature;
        while ((feature = cursor.NextFeature()) != null)
        {
          var redline = new Redline
          {
            RouteId = feature.GetValue(_routeIdField).ToNullableString(),
            NetworkId = feature.GetValue(_networkIdField).ToNullableInt(),
            FromMeasure = feature.GetValue(_fromMeasureField).ToNullableDouble(),
            ToMeasure = feature.GetValue(_toMeasureField).ToNullableDouble(),
            EffectiveDate = feature.GetValue(_effectiveDateField).ToNullableDateTime(),
            Shape = feature.Shape
          };
          // An object ID of -1 skips the duplicate check, so such features are always added. A
          // feature whose object ID is already cached is dropped.
          AddRecordToCache(feature.HasOID ? feature.OID : -1, redline.RouteId, redline);
        }
      }
    }
  }
}
