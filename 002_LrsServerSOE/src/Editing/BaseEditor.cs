/*
 * Shared helpers for editors that turn REST edit requests into geodatabase row edits. One helper
 * builds a where clause from a layer edit change. Others convert JSON attributes into
 * field-index/value maps, compare two such maps, or check a JSON record against an existing row to
 * see whether the two events can merge. The validators reject missing or wrongly typed attributes
 * with HTTP 400 RestExceptions, so a request fails before any row is written.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Server;
using ESRI.ArcGIS.SOESupport;
using ESRI.Solutions.LRSServer.Model;
using ESRI.Solutions.LRSServer.Parameters;
using ESRI.Solutions.LRSServer.Properties;
using ESRI.Solutions.AdvancedLRS.Core;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using ESRI.Solutions.AdvancedLRS.Core.Model;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.LRSServer.Editing
{
  internal abstract class BaseEditor
  {
    /// <summary>
    /// Starts from the change's own where clause and narrows it by event id, and also by from-date
    /// when the change specifies one. For example, Where "X=1" with string event id E1 gives
    /// something like "(X=1 AND id='E1')". With no where clause and no event id the result stays
    /// null or empty and is returned without parentheses.
    /// </summary>
    protected string BuildEditChangeFilter(LayerEditChange change, DBMSType dbmsType, string eventIdField, bool isStringEventId, string fromDateField)
    {
      string where = change.Where;

      if (!string.IsNullOrEmpty(change.EventId))
      {
        where = where.AppendWhereClause(eventIdField + "=" + change.EventId.EscapeSingleQuotes().Enquote(isStringEventId), "AND");
        if (change.FromDateSpecified)
        {
          // A from-date that is specified but has no value means "match rows whose from-date is
          // null", not "ignore the date".
          if (!change.FromDate.HasValue)
          {
            where = where.AppendWhereClause(fromDateField + " is null", "AND");
          }
          else
          {
            where = where.AppendWhereClause(fromDateField + "=" + change.FromDate.Value.FormatDateTime(dbmsType), "AND");
          }
        }
      }
      // The parentheses keep the combined clause grouped when a caller appends it to other
      // conditions with OR.
      if (!where.IsNullOrWhiteSpace())
      {
        where = "(" + where + ")";
      }
      return where;
    }

    /// <summary>
    /// The result is keyed by field index, not name, so it can go straight into Set on a row of the
    /// same table. Fields are skipped when they are not editable, not a simple JSON type, or absent
    /// from the attributes.
    /// </summary>
    protected IDictionary<int, object> ExtractFieldValues(JsonObject attributes, IFields fields)
    {
      var values = new Dictionary<int, object>();
      for (int inx = 0, fieldCount = fields.FieldCount; inx < fieldCount; inx++)
      {
        IField field = fields.get_Field(inx);

        if (field.Editable && field.Type.IsSimpleJsonType() && attributes.Exists(field.Name))
        {
          // Throws before conversion, so a wrongly typed value never reaches the map.
          ValidateAttributeType(attributes, field.Name, field.Type);

          bool isInvalidType;
          values[inx] = attributes.GetAsRowValue(field.Name, field.Type, out isInvalidType);
        }
      }

      return values;
    }

    /// <summary>
    /// Both maps must hold the same field indexes. Null and DBNull only equal themselves. Other
    /// values are compared by field type: strings, GUIDs and GlobalIDs as text, integers as long,
    /// doubles within 1e-10, and dates by exact comparison.
    /// </summary>
    protected bool IsEqualFieldSets(IDictionary<int, object> set1, IDictionary<int, object> set2, IFields fields)
    {
      if (set1 == null || set2 == null)
      {
        // Only equal when both are null
        return set1 == set2;
      }
      if (set1.Count != set2.Count)
      {
        return false;
      }

      foreach (KeyValuePair<int, object> pair in set1)
      {
        if (!set2.ContainsKey(pair.Key))
        {
          return false;
        }

        object value1 = pair.Value;
        object value2 = set2[pair.Key];

        if ((value1 == null || value2 == null) && (value1 != value2))
        {
          return false;
        }
        if ((value1 == DBNull.Value || value2 == DBNull.Value) && (value1 != value2))
        {
          return false;
        }

        // Here at least one value is neither null nor DBNull, because the checks above already
        // returned when exactly one side was.
        if (value1 != DBNull.Value || value2 != DBNull.Value)
        {
          if (value1 != null || value2 != null)
          {
            switch (fields.get_Field(pair.Key).Type)
            {
              case esriFieldType.esriFieldTypeGUID:
              case esriFieldType.esriFieldTypeString:
              case esriFieldType.esriFieldTypeGlobalID:
                if (!DataUtil.IsEqual(value1 as string, value2 as string, false))
                {
                  return false;
                }

                break;

              case esriFieldType.esriFieldTypeSmallInteger:
              case esriFieldType.esriFieldTypeOID:
              case esriFieldType.esriFieldTypeInteger:

                if ((long) value1 != (long) value2)
                {
                  return false;
                }

                break;

              case esriFieldType.esriFieldTypeSingle:
              case esriFieldType.esriFieldTypeDouble:

                if (!DataUtil.IsEqual((double) value1, (double) value2, 1e-10))
                {
                  return false;
                }

                break;

              case esriFieldType.esriFieldTypeDate:
                // Dates are compared only when neither side is DBNull; the earlier checks already
                // handle a DBNull on one side only.
                if (!Convert.IsDBNull(value1) && !Convert.IsDBNull(value2) && ((DateTime) value1).CompareTo((DateTime) value2) != 0)
                {
                  return false;
                }

                break;

              default:
                if (value1 != value2)
                {
                  return false;
                }

                break;
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Returns true only when every editable, simple-typed field outside ignoreFields holds the
    /// same value in the row and in the JSON record. A field missing from the JSON counts as the
    /// field's default value, so an omitted attribute matches a row that still holds its default.
    /// </summary>
    protected bool IsEventMergeable(IRowBuffer row, JsonObject attributes, IEnumerable<string> ignoreFields)
    {
      IFields fields = row.Fields;
      for (int inx = 0, fieldCount = fields.FieldCount; inx < fieldCount; inx++)
      {
        IField field = fields.get_Field(inx);
        if (field.Editable && field.Type.IsSimpleJsonType())
        {
          string fieldName = field.Name;
          // The ignore list is matched case-insensitively, and null entries or a null list are
          // tolerated.
          if (!ignoreFields.Safe().Any(ignore => ignore != null && ignore.Equals(fieldName, StringComparison.OrdinalIgnoreCase)))
          {
            switch (field.Type)
            {
              case esriFieldType.esriFieldTypeGUID:
              case esriFieldType.esriFieldTypeString:
              case esriFieldType.esriFieldTypeGlobalID:
                string valueStr;
                if (!attributes.TryGetStringEx(fieldName, out valueStr))
                {
                  valueStr = field.DefaultValue.ToNullableString();
                }
                if (!DataUtil.IsEqual(valueStr, row.get_Value(inx).ToNullableString(), true))
                {
                  return false;
                }

                break;

              case esriFieldType.esriFieldTypeSmallInteger:
              case esriFieldType.esriFieldTypeOID:
              case esriFieldType.esriFieldTypeInteger:

                long? valueLong;
                if (!attributes.TryGetAsLong(fieldName, out valueLong))
                {
                  valueLong = field.DefaultValue.ToNullableLong();
                }
                if (!DataUtil.IsEqual(valueLong, row.get_Value(inx).ToNullableLong()))
                {
                  return false;
                }

                break;

              case esriFieldType.esriFieldTypeSingle:
              case esriFieldType.esriFieldTypeDouble:

                double? valueDouble;
                if (!attributes.TryGetAsDouble(fieldName, out valueDouble))
                {
                  valueDouble = field.DefaultValue.ToNullableDouble();
                }
                // The same 1e-10 tolerance as IsEqualFieldSets, so tiny floating-point drift does
                // not block a merge.
                if (!DataUtil.IsEqual(valueDouble, row.get_Value(inx).ToNullableDouble(), 1e-10))
                {
                  return false;
                }

                break;

              case esriFieldType.esriFieldTypeDate:
                DateTime? valueDate;
                if (!attributes.TryGetAsDate(fieldName, out valueDate))
                {
                  valueDate = field.DefaultValue.ToNullableDateTime();
                }
                if (!DataUtil.IsEqual(valueDate, row.get_Value(inx).ToNullableDateTime()))
                {
                  return false;
                }

                break;
            }
          }
        }
      }
      return true;
    }

    protected void ValidateRequiredAttribute(JsonObject attributes, FieldInfo field)
    {
      if (!attributes.IsAttributeDefined(field.Name))
      {
        // The message names the missing field so the client can see which attribute to add.
        throw new RestException((int)HttpStatusCode.BadRequest, string.Format(Resources.RecordMissingRequiredAttribute, field.Name));
      }
    }

    protected void ValidateAttributeType(JsonObject attributes, FieldInfo field)
    {
      ValidateAttributeType(attributes, field.Name, field.Type);
    }

    /// <summary>
    /// Used both directly and by ExtractFieldValues, so every converted value first passes this
    /// type check.
    /// </summary>
    protected void ValidateAttributeType(JsonObject attributes, string fieldName, esriFieldType fieldType)
    {
      if (!attributes.IsMatchingType(fieldName, fieldType))
      {
        throw new RestException((int)HttpStatusCode.BadRequest, string.Format(Resources.RecordAttributeHasWrongDataType, fieldName));
      }
    }
  }
}
