using System;

namespace ESRI.Solutions.AdvancedLRS.Core
{
  /// <summary>
  /// Small numeric helpers shared by the LRS code.
  /// </summary>
  public static class GenericUtils
  {
    /// <summary>
    /// True when the two values differ by no more than the tolerance.
    /// </summary>
    public static bool IsWithinTolerance(double value1, double value2, double tolerance)
    {
      // The bound is inclusive. A NaN value or tolerance always gives false.
      return Math.Abs(value1 - value2) <= tolerance;
    }

    /// <summary>
    /// Orders the two values so that the first is not greater than the second.
    /// </summary>
    public static void OrderValues(ref double first, ref double second)
    {
      // A NaN on either side makes the comparison false, so nothing is swapped.
      if (first > second) Utils.ExtensionMethods.Swap(ref first, ref second);
    }

    /// <summary>
    /// Orders the two values so that the first is not greater than the second; a null value is left in place.
    /// </summary>
    public static void OrderValues(ref double? first, ref double? second)
    {
      // A lifted comparison with a null on either side is false, so nothing is swapped.
      if (first > second) Utils.ExtensionMethods.Swap(ref first, ref second);
    }
  }
}
