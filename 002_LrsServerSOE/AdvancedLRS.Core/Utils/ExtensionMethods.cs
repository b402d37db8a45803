using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ESRI.Solutions.AdvancedLRS.Core.Utils
{
  /// <summary>
  /// Numeric, string, date, value and collection helpers.
  /// </summary>
  public static partial class ExtensionMethods
  {
    #region Values

    public static void Swap<T>(ref T first, ref T second)
    {
      T temp = first;
      first = second;
      second = temp;
    }

    public static bool IsNaNOrInfinity(this double value)
    {
      return double.IsNaN(value) || double.IsInfinity(value);
    }

    public static bool IsWithinTolerance(this double value, double other, double tolerance)
    {
      return GenericUtils.IsWithinTolerance(value, other, tolerance);
    }

    /// <summary>
    /// The value rounded to the number of decimals, midpoints away from zero.
    /// </summary>
    public static double Round(this double value, int decimals)
    {
      return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
    }

    private static bool IsNull(object value)
    {
      return value == null || value is DBNull;
    }

    /// <summary>
    /// The value as text (invariant culture), or null for a null or DBNull value.
    /// </summary>
    public static string ToNullableString(this object value)
    {
      if (IsNull(value)) return null;
      return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The value as a number, or NaN when it is null, DBNull or not a number.
    /// </summary>
    public static double ToDouble(this object value)
    {
      return value.ToNullableDouble() ?? double.NaN;
    }

    public static double? ToNullableDouble(this object value)
    {
      if (IsNull(value)) return null;
      if (value is string text)
      {
        double parsed;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : (double?)null;
      }
      try
      {
        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
      }
      catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException)
      {
        return null;
      }
    }

    public static int? ToNullableInt(this object value)
    {
      double? number = value.ToNullableDouble();
      return number.HasValue && !number.Value.IsNaNOrInfinity() ? (int?)Convert.ToInt32(number.Value) : null;
    }

    public static long? ToNullableLong(this object value)
    {
      double? number = value.ToNullableDouble();
      return number.HasValue && !number.Value.IsNaNOrInfinity() ? (long?)Convert.ToInt64(number.Value) : null;
    }

    public static DateTime? ToNullableDateTime(this object value)
    {
      if (IsNull(value)) return null;
      if (value is DateTime date) return date;
      if (value is string text)
      {
        DateTime parsed;
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : (DateTime?)null;
      }
      try
      {
        return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
      }
      catch (Exception ex) when (ex is InvalidCastException || ex is FormatException)
      {
        return null;
      }
    }

    #endregion

    #region Strings

    public static bool IsNullOrWhiteSpace(this string value)
    {
      return string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Doubles the single quotes so that the text can be placed in an SQL string literal.
    /// </summary>
    public static string EscapeSingleQuotes(this string value)
    {
      return value?.Replace("'", "''");
    }

    /// <summary>
    /// Wraps the text in single quotes (when <paramref name="quote"/> is true).
    /// </summary>
    public static string Enquote(this string value, bool quote = true)
    {
      return quote ? "'" + value + "'" : value;
    }

    /// <summary>
    /// Joins a where clause to this one with the operator ("AND", "OR", "AND NOT"...), each side in parentheses.
    /// An empty side is left out.
    /// </summary>
    public static string AppendWhereClause(this string whereClause, string clause, string op)
    {
      if (string.IsNullOrWhiteSpace(clause)) return whereClause ?? "";
      op = (op ?? "AND").Trim();
      if (string.IsNullOrWhiteSpace(whereClause))
      {
        return op.EndsWith("NOT", StringComparison.OrdinalIgnoreCase) ? "NOT (" + clause + ")" : clause;
      }
      return "(" + whereClause + ") " + op + " (" + clause + ")";
    }

    /// <summary>
    /// The table name without its database qualifier ("db.owner.table" gives "owner.table") and, when
    /// <paramref name="removeOwner"/> is true, without its owner too ("table").
    /// </summary>
    public static string GetLocalTableName(this string tableName, bool removeOwner = true)
    {
      if (string.IsNullOrEmpty(tableName)) return tableName;
      string[] parts = tableName.Split('.');
      if (removeOwner) return parts[parts.Length - 1];
      return parts.Length > 2 ? parts[parts.Length - 2] + "." + parts[parts.Length - 1] : tableName;
    }

    private static readonly Regex _dateLiteral = new Regex(@"'(\d{4}-\d{1,2}-\d{1,2}(?:[ T]\d{1,2}:\d{2}(?::\d{2}(?:\.\d+)?)?)?)'", RegexOptions.Compiled);

    /// <summary>
    /// Parses the temporal view date out of a definition expression such as
    /// "FROMDATE &lt;= date'2015-06-26 21:08:25' AND TODATE &gt; date'2015-06-26 21:08:25'"; null when it holds no date.
    /// </summary>
    public static DateTime? ParseTVD(this string definitionExpression)
    {
      if (string.IsNullOrEmpty(definitionExpression)) return null;
      Match match = _dateLiteral.Match(definitionExpression);
      if (!match.Success) return null;
      return DateTime.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None);
    }

    #endregion

    #region Dates

    /// <summary>
    /// Compares two from dates, a null from date being the earliest.
    /// </summary>
    public static int CompareFromDates(this DateTime? fromDate, DateTime? other)
    {
      return (fromDate ?? DateTime.MinValue).CompareTo(other ?? DateTime.MinValue);
    }

    /// <summary>
    /// Compares two to dates, a null to date being the latest.
    /// </summary>
    public static int CompareToDates(this DateTime? toDate, DateTime? other)
    {
      return (toDate ?? DateTime.MaxValue).CompareTo(other ?? DateTime.MaxValue);
    }

    /// <summary>
    /// True when the view date lies in [fromDate, toDate), null dates being open ends.
    /// </summary>
    public static bool ContainsViewDate(this DateTime? fromDate, DateTime? toDate, DateTime viewDate)
    {
      return (!fromDate.HasValue || fromDate.Value <= viewDate) && (!toDate.HasValue || toDate.Value > viewDate);
    }

    /// <summary>
    /// The date rounded to the nearest second.
    /// </summary>
    public static DateTime Round(this DateTime date)
    {
      long ticks = (date.Ticks + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond;
      return new DateTime(ticks, date.Kind);
    }

    /// <summary>
    /// Milliseconds since 1970-01-01 UTC; a date of unspecified kind is taken as UTC.
    /// </summary>
    public static long ToUtcMilliseconds(this DateTime date)
    {
      if (date.Kind == DateTimeKind.Local) date = date.ToUniversalTime();
      return (long)(date - DateTime.UnixEpoch).TotalMilliseconds;
    }

    #endregion

    #region Time slices

    /// <summary>
    /// Cuts each range to the clip range, leaving out those that fall outside it.
    /// </summary>
    public static IEnumerable<TemporalRange> Clip(this IEnumerable<TemporalRange> ranges, TemporalRange clipRange)
    {
      foreach (TemporalRange range in ranges)
      {
        DateTime from = range.FromDate > clipRange.FromDate ? range.FromDate : clipRange.FromDate;
        DateTime to = range.ToDate < clipRange.ToDate ? range.ToDate : clipRange.ToDate;
        if (from < to)
          yield return new TemporalRange(from, to);
      }
    }

    /// <summary>
    /// Splits the ranges at every from and to date, giving the ordered, non-overlapping time slices that they cover.
    /// </summary>
    public static IEnumerable<TemporalRange> Normalize(this IEnumerable<TemporalRange> ranges)
    {
      List<TemporalRange> list = ranges.Where(range => !range.IsEmpty).ToList();
      List<DateTime> bounds = list.SelectMany(range => new[] { range.FromDate, range.ToDate }).Distinct().OrderBy(date => date).ToList();
      for (int i = 0; i < bounds.Count - 1; i++)
      {
        DateTime from = bounds[i], to = bounds[i + 1];
        if (list.Any(range => range.FromDate <= from && range.ToDate >= to))
          yield return new TemporalRange(from, to);
      }
    }

    #endregion

    #region Collections

    /// <summary>
    /// True when the collection is null or has no items.
    /// </summary>
    public static bool IsEmpty<T>(this ICollection<T> collection)
    {
      return collection == null || collection.Count == 0;
    }

    /// <summary>
    /// The sequence, or an empty one when it is null.
    /// </summary>
    public static IEnumerable<T> Safe<T>(this IEnumerable<T> items)
    {
      return items ?? Enumerable.Empty<T>();
    }

    /// <summary>
    /// The value of the key, added as a new instance when missing.
    /// </summary>
    public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
    {
      return dictionary.GetOrAdd(key, () => new TValue());
    }

    /// <summary>
    /// The value of the key, added from the factory when missing.
    /// </summary>
    public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TValue> factory)
    {
      TValue value;
      if (!dictionary.TryGetValue(key, out value))
      {
        value = factory();
        dictionary.Add(key, value);
      }
      return value;
    }

    /// <summary>
    /// "field IN (v1,v2,...)" for all the values; string values are quoted. An empty list gives a clause that is never true.
    /// </summary>
    public static string BuildSqlInClause<T>(this IList<T> values, string fieldName, bool stringFields = false)
    {
      return values.BuildSqlInClause(0, values?.Count ?? 0, fieldName, stringFields);
    }

    /// <summary>
    /// "field IN (...)" for the values from <paramref name="startIndex"/> up to, not including, <paramref name="endIndex"/>.
    /// </summary>
    public static string BuildSqlInClause<T>(this IList<T> values, int startIndex, int endIndex, string fieldName, bool stringFields = false)
    {
      if (values == null) return "1=0";
      endIndex = Math.Min(endIndex, values.Count);
      var text = new StringBuilder();
      for (int i = Math.Max(0, startIndex); i < endIndex; i++)
      {
        string literal = FormatSqlValue(values[i], stringFields);
        if (literal == null) continue;
        if (text.Length > 0) text.Append(',');
        text.Append(literal);
      }
      return text.Length == 0 ? "1=0" : fieldName + " IN (" + text + ")";
    }

    private static string FormatSqlValue(object value, bool quote)
    {
      if (IsNull(value)) return null;
      string text = Convert.ToString(value, CultureInfo.InvariantCulture);
      double number;
      if (!quote && (!(value is string) || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)))
        return text.Trim();
      return text.EscapeSingleQuotes().Enquote(true);
    }

    #endregion
  }
}
