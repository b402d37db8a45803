using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods
{
  /// <summary>
  /// Row values read and written through <see cref="FieldInfo"/>.
  /// </summary>
  public static class RowExtensionMethods
  {
    /// <summary>
    /// The value of the field in the row; null when the field is absent.
    /// </summary>
    public static object GetValue(this IRowBuffer row, FieldInfo field)
    {
      return field.Index == -1 ? null : row.get_Value(field.Index);
    }

    /// <summary>
    /// Sets the value of the field (a null value is stored as DBNull); nothing happens when the field is absent.
    /// Returns the row so that calls can be chained.
    /// </summary>
    public static T SetValue<T>(this T row, FieldInfo field, object value) where T : IRowBuffer
    {
      if (field.Index != -1)
      {
        row.set_Value(field.Index, value ?? DBNull.Value);
      }
      return row;
    }

    /// <summary>
    /// A copy of a geometry; other values are returned as they are.
    /// </summary>
    public static object Clone(this object value)
    {
      return value is IGeometry geometry ? geometry.Clone() : value;
    }
  }
}
