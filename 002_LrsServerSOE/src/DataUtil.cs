namespace ESRI.Solutions.LRSServer
{
  using System;

  /// <summary>
  /// Methods for manipulating data that may not be equal (e.g. null strings)
  /// </summary>
  static class DataUtil
  {
    /// <summary>
    /// Determines equality for string values, where an assumption of nulls make no sense.
    /// </summary>
    /// <param name="val1">first strings</param>
    /// <param name="val2">second string</param>
    /// <param name="nullAndEmptyAreSame">Are null and empty strings equal</param>
    /// <returns>True if equal, otherwise False.</returns>
    public static bool IsEqual( string val1, string val2, bool nullAndEmptyAreSame )
    {
      // With the flag off, null and "" differ, because == compares string contents and a null
      // never equals "".
      if ( nullAndEmptyAreSame && ( String.IsNullOrEmpty( val1 ) && String.IsNullOrEmpty( val2 ) ) )
        return true;

      return ( val1 == val2 );
    }

    /// <summary>
    /// Determines equality for long? nullable values
    /// </summary>
    public static bool IsEqual( long? val1, long? val2 )
    {
      return Nullable.Equals<long>( val1, val2 );
    }

    /// <summary>
    /// Determines equality for double? nullable values
    /// </summary>
    public static bool IsEqual( double? val1, double? val2, double epsilon = 1.0e-10 )
    {
      // A tolerance guards against rounding noise. With the default epsilon, 1.0 and 1.0 + 5e-11
      // compare equal.
      if ( val1.HasValue && val2.HasValue )
        return Math.Abs( val2.Value - val1.Value ) <= epsilon;

      // At least one side is null here, so the result is true only when both are null.
      return val1.HasValue == val2.HasValue;
    }

    /// <summary>
    /// Determines equality for DateTime? nullable values
    /// </summary>
    public static bool IsEqual( DateTime? val1, DateTime? val2 )
    {
      return Nullable.Equals<DateTime>( val1, val2 );
    }
  }
}
