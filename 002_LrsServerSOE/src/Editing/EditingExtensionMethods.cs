/*
 * Fluent extension helpers for ArcObjects tables and row buffers. They cover a query search whose
 * cursor lifetime a ComReleaser manages, copying a row's editable values into a new buffer,
 * setting values and shapes, initialising subtype defaults and inserting through a cursor. Most
 * setters return the same row, so calls can be chained, for example
 * row.InitDefaultValues().Set(values).SetShape(geom).
 */
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core;
using NLog;
using ESRI.Solutions.AdvancedLRS.Core.DAL;
using ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods;
using LogManager=NLog.LogManager;

using ESRI.Solutions.AdvancedLRS.Core.Utils;
using ESRI.Solutions.AdvancedLRS.Core.Properties;

namespace ESRI.Solutions.LRSServer.Editing
{
  internal static class EditingExtensionMethods
  {
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    #region Table extensions

    /// <summary>
    /// The cursor is registered with the releaser, so it is released when the releaser is disposed,
    /// not when the caller finishes.
    /// </summary>
    public static ICursor Search(this ITable table, string query, bool recycling, ComReleaser releaser)
    {
      IQueryFilter filter = new QueryFilterClass {WhereClause = query};
      ICursor cursor = table.Search(filter, recycling);
      releaser.ManageLifetime(cursor);
      return cursor;
    }
    
    /// <summary>
    /// Values are read from the source by this table's field index, so the source must share the
    /// table's field layout.
    /// </summary>
    public static IRowBuffer CopyRow(this ITable table, IRowBuffer source, bool copyShape = true)
    {
      IRowBuffer newRow = table.CreateRowBuffer();
      IFields fields = table.Fields;

      for (int inx = 0, fieldCount = fields.FieldCount; inx < fieldCount; inx++)
      {
        object originalValue = source.get_Value(inx);
        IField field = fields.get_Field(inx);

        if (field.Editable)
        {
          // A null or DBNull value is not written into a non-nullable field, so the new buffer
          // keeps its own initial value there.
          if (field.IsNullable || originalValue != null && originalValue != DBNull.Value)
          {
            if (field.Type == esriFieldType.esriFieldTypeGeometry)
            {
              // The geometry is cloned so the new row does not share a geometry instance with the
              // source. With copyShape false the shape is left unset.
              if (copyShape && originalValue is IGeometry)
              {
                newRow.set_Value(inx, originalValue.Clone());
              }
            }
            else
            {
              newRow.set_Value(inx, originalValue);
            }
          }
        }
      }

      return newRow;
    }

    #endregion

    #region IRowBuffer extensions

    public static bool IsFeaturized(this IRowBuffer row)
    {
      return row is IFeature || row is IFeatureBuffer;
    }

    public static T Set<T>(this T row, IDictionary<int, object> fieldValues) where T : IRowBuffer
    {
      if (row != null && fieldValues != null)
      {
        foreach (KeyValuePair<int, object> pair in fieldValues)
        {
          // An index of -1 is skipped, so entries for fields that could not be found are ignored
          // rather than throwing.
          if (pair.Key != -1)
          {
            row.set_Value(pair.Key, pair.Value);
          }
        }
      }

      return row;
    }

    public static T SetIf<T>(this T row, bool condition, IDictionary<int, object> fieldValues) where T : IRowBuffer
    {
      if (condition)
      {
        row.Set(fieldValues);
      }

      return row;
    }

    public static T SetShape<T>(this T row, IGeometry geom) where T : IRowBuffer
    {
      // Plain table rows have no shape, so for them this does nothing.
      IFeature feature = row as IFeature;
      if (feature != null)
      {
        feature.Shape = geom;
      }
      else
      {
        IFeatureBuffer featureBuffer = row as IFeatureBuffer;
        if (featureBuffer != null)
        {
          featureBuffer.Shape = geom;
        }
      }

      return row;
    }

    public static T SetShape<T>(this T row, IGeometry geom, LocatingError locError, FieldInfo locErrorField) where T : IRowBuffer
    {
      // The display text is looked up in the resources under the error's enum name.
      string displayValue = Resources.ResourceManager.GetString(locError.ToString());
      row.SetShape(geom).SetValue(locErrorField, displayValue);

      return row;
    }

    public static T UpdateShape<T, U>(this T row, IShapeGenerator<U> generator, U shapeOptions) where T : IRowBuffer
    {
      // Shapes are generated only for feature rows, so plain rows pass through unchanged.
      if (row.IsFeaturized())
      {
        generator.GenerateShape(row, shapeOptions);
      }

      return row;
    }

    public static T InitDefaultValues<T>(this T row) where T : IRowBuffer
    {
      IRowSubtypes rowSubtypes = row as IRowSubtypes;
      if (rowSubtypes != null)
      {
        try
        {
          rowSubtypes.InitDefaultValues();
        }
        catch (Exception ex)
        {
          // A failure is only logged, and the row is still returned without defaults.
          _logger.WarnException("Unable to initialize default values on new event table row.", ex);
        }
      }

      return row;
    }

    #endregion

    #region IRow extensions

    public static IRowBuffer Copy(this IRow row, bool copyShape = true)
    {
      return row.Table.CopyRow(row, copyShape);
    }

    #endregion

    #region Cursor and row buffer helpers

    /// <summary>
    /// Returns the value from the cursor's InsertRow, which for ArcObjects insert cursors is the
    /// new row's object id.
    /// </summary>
    public static object InsertRow(this IRowBuffer row, ICursor insertCursor)
    {
      return insertCursor.InsertRow(row);
    }
    #endregion
  }
}
