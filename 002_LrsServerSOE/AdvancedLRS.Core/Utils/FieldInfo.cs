using System.Linq;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.Solutions.AdvancedLRS.Core.Utils
{
  /// <summary>
  /// A field looked up by name in a set of fields: its index (-1 when it is absent), its name and its type.
  /// </summary>
  public class FieldInfo
  {
    public string Name { get; }
    public int Index { get; }
    public esriFieldType Type { get; }
    public bool Exists => Index != -1;

    public FieldInfo(string name, IFields fields)
    {
      Name = name;
      Index = string.IsNullOrEmpty(name) ? -1 : fields.FindField(name);
      if (Index != -1)
      {
        IField field = fields.get_Field(Index);
        Name = field.Name;
        Type = field.Type;
      }
    }

    /// <summary>
    /// The comma-separated names of the fields that exist, for a query filter's SubFields.
    /// </summary>
    public static string GetPresentFields(params FieldInfo[] fields)
    {
      return string.Join(",", fields.Where(field => field.Exists).Select(field => field.Name).Distinct());
    }
  }
}
