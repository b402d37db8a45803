/*
 * Converts station text in "hundreds+remainder" form to numbers and back, and splits a configured
 * list of decrease markers. The methods share only the 100-unit station length and keep no state;
 * parsing reports failure through its return value and leaves the station as NaN.
 */
using System;
using System.Globalization;

namespace ESRI.Solutions.AdvancedLRS.Core.Utils
{
  /// <summary>
  /// Station values in the "hundreds+remainder" notation (e.g. "12+34.5" is 1234.5).
  /// </summary>
  public static class StationUtils
  {
    private const double StationLength = 100;

    /// <summary>
    /// Parses a station such as "12+34.5", "-1+20" or a plain number.
    /// </summary>
    public static bool TryParseStation(string text, out double station)
    {
      station = double.NaN;
      if (string.IsNullOrWhiteSpace(text)) return false;

      text = text.Trim();
      int plus = text.IndexOf('+');
      if (plus < 0)
      {
        // Text without '+' is read as a plain number; NaN and infinity are rejected.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out station) && !station.IsNaNOrInfinity()) return true;
        station = double.NaN;
        return false;
      }

      string hundredsText = text.Substring(0, plus).Trim();
      string remainderText = text.Substring(plus + 1).Trim();
      // The sign may only lead the hundreds and applies to the whole value, so "-1+20" gives -120,
      // not -80.
      bool negative = hundredsText.StartsWith("-");
      if (negative) hundredsText = hundredsText.Substring(1);

      double hundreds, remainder;
      // Only a decimal point is allowed in either part, so a sign or exponent there fails the
      // parse.
      if (hundredsText.Length == 0 || remainderText.Length == 0 ||
          !double.TryParse(hundredsText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out hundreds) ||
          !double.TryParse(remainderText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out remainder))
      {
        return false;
      }

      station = hundreds * StationLength + remainder;
      if (negative) station = -station;
      return true;
    }

    /// <summary>
    /// Formats a station value as "hundreds+remainder", with as many decimals as the tolerance needs.
    /// </summary>
    public static string FormatStation(this double station, double tolerance)
    {
      // Tolerance 0.001 gives 3 decimals and 0.005 gives 3. The small offset keeps floating error
      // from adding a decimal. The count is capped at 10.
      int decimals = tolerance > 0 && !tolerance.IsNaNOrInfinity() ? Math.Max(0, (int)Math.Ceiling(-Math.Log10(tolerance) - 1e-9)) : 0;
      decimals = Math.Min(decimals, 10);
      double rounded = Math.Round(Math.Abs(station), decimals, MidpointRounding.AwayFromZero);
      double hundreds = Math.Floor(rounded / StationLength);
      double remainder = Math.Round(rounded - hundreds * StationLength, decimals, MidpointRounding.AwayFromZero);
      // If rounding brings the remainder up to 100, it carries into the hundreds.
      if (remainder >= StationLength)
      {
        hundreds += 1;
        remainder -= StationLength;
      }
      // The remainder has at least two integer digits, so 1205 at 0 decimals gives "12+05".
      string format = "00" + (decimals > 0 ? "." + new string('0', decimals) : "");
      // The minus sign is written only when the rounded magnitude is nonzero, so -0.001 at 0
      // decimals gives "0+00".
      string sign = station < 0 && rounded > 0 ? "-" : "";
      return sign + hundreds.ToString("0", CultureInfo.InvariantCulture) + "+" + remainder.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Splits the configured list of values that mean "station measures decrease" (separated by commas or semicolons).
    /// </summary>
    public static string[] ParseMeasureDecreaseValues(this string values)
    {
      if (string.IsNullOrEmpty(values)) return new string[0];
      // "a, ;b" gives ["a","b"], because entries that are empty after trimming are dropped.
      return values.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
  }
}
