using System.Collections.Generic;

namespace ESRI.Solutions.AdvancedLRS.Core.Model
{
  /// <summary>
  /// A route priority (dominance) rule of a network: where routes are concurrent, the route whose value in
  /// FieldName comes first in Values dominates. Rules apply in the order of Priority (lowest first) until
  /// one decides.
  /// </summary>
  public class RoutePriorityRule
  {
    public int Priority { get; set; }
    public string FieldName { get; set; }
    public IList<string> Values { get; set; } = new List<string>();
  }
}
