using ESRI.ArcGIS.Geodatabase;

namespace ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods
{
  /// <summary>
  /// Field lookups by name.
  /// </summary>
  public static class FieldExtensionMethods
  {
    /// <summary>
    /// The index of the field, or -1 when the name is empty or not found.
    /// </summary>
    public static int FieldIndex(this IFields fields, string fieldName)
    {
      return string.IsNullOrEmpty(fieldName) ? -1 : fields.FindField(fieldName);
    }

    /// <summary>
    /// The field of that name, or null.
    /// </summary>
    public static IField GetField(this IFields fields, string fieldName)
    {
      int index = fields.FieldIndex(fieldName);
      return index == -1 ? null : fields.get_Field(index);
    }

    /// <summary>
    /// The name of the field as the fields spell it; the given name when there is no such field.
    /// </summary>
    public static string Canonicalize(this IFields fields, string fieldName)
    {
      IField field = fields.GetField(fieldName);
      return field != null ? field.Name : fieldName;
    }

    /// <summary>
    /// True when the field exists and holds text (string, GUID or global ID).
    /// </summary>
    public static bool IsStringFieldType(this IFields fields, string fieldName)
    {
      IField field = fields.GetField(fieldName);
      return field != null && IsStringFieldType(field.Type);
    }

    private static bool IsStringFieldType(esriFieldType type)
    {
      return type == esriFieldType.esriFieldTypeString || type == esriFieldType.esriFieldTypeGUID || type == esriFieldType.esriFieldTypeGlobalID;
    }
  }
}
