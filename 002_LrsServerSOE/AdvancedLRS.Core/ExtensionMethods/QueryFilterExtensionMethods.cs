using System;
using ESRI.ArcGIS.Geodatabase;
using ESRI.Solutions.AdvancedLRS.Core.Utils;

namespace ESRI.Solutions.AdvancedLRS.Core.ExtensionMethods
{
  /// <summary>
  /// Where clause, temporal filter and sub-field helpers on query filters.
  /// </summary>
  public static class QueryFilterExtensionMethods
  {
    /// <summary>
    /// Joins the clause to the filter's where clause with the operator ("AND", "OR", "AND NOT"...).
    /// </summary>
    public static IQueryFilter AppendWhereClause(this IQueryFilter filter, string clause, string op)
    {
      filter.WhereClause = filter.WhereClause.AppendWhereClause(clause, op);
      return filter;
    }

    /// <summary>
    /// Restricts the filter to the rows in effect at the view date: from date null or not after it, and to date null
    /// or after it. A null view date means now, unless <paramref name="nullViewDateIsNow"/> is false: then the filter
    /// is left as it is. The date literal is written for the DBMS of the workspace.
    /// </summary>
    public static IQueryFilter AppendTemporalFilter(this IQueryFilter filter, string fromDateFieldName, string toDateFieldName,
      DateTime? viewDate, IWorkspace workspace, bool nullViewDateIsNow = true)
    {
      if (!viewDate.HasValue && !nullViewDateIsNow) return filter;

      string date = (viewDate ?? DateTime.Now).FormatDateTime(workspace.GetDBMSType());
      string clause = "";
      if (!string.IsNullOrEmpty(fromDateFieldName))
        clause = clause.AppendWhereClause(fromDateFieldName + " IS NULL OR " + fromDateFieldName + " <= " + date, "AND");
      if (!string.IsNullOrEmpty(toDateFieldName))
        clause = clause.AppendWhereClause(toDateFieldName + " IS NULL OR " + toDateFieldName + " > " + date, "AND");

      return filter.AppendWhereClause(clause, "AND");
    }

    /// <summary>
    /// Adds the fields (empty names and fields already listed are skipped) to the filter's sub-fields.
    /// </summary>
    public static IQueryFilter AddFields(this IQueryFilter filter, params string[] fieldNames)
    {
      foreach (string name in fieldNames)
        filter.AddField(name);
      return filter;
    }

    /// <summary>
    /// Asks for distinct rows of the sub-fields (SQL DISTINCT) when the filter takes a prefix clause.
    /// </summary>
    public static IQueryFilter AddDistinctClause(this IQueryFilter filter, object table)
    {
      if (filter is IQueryFilterDefinition definition)
      {
        definition.PrefixClause = "DISTINCT";
      }
      return filter;
    }
  }
}
