using System;

namespace ESRI.Solutions.AdvancedLRS.Core.Utils
{
  /// <summary>
  /// A time slice [from, to). A null from date means the beginning of time, a null to date means no end.
  /// </summary>
  public class TemporalRange
  {
    public DateTime FromDate { get; }
    public DateTime ToDate { get; }

    public DateTime? NullableFromDate => FromDate == DateTime.MinValue ? (DateTime?)null : FromDate;
    public DateTime? NullableToDate => ToDate == DateTime.MaxValue ? (DateTime?)null : ToDate;

    public bool IsEmpty => FromDate >= ToDate;

    public TemporalRange(DateTime? fromDate, DateTime? toDate)
    {
      FromDate = fromDate ?? DateTime.MinValue;
      ToDate = toDate ?? DateTime.MaxValue;
    }
  }
}
