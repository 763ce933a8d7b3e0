namespace DorlaLio.Infrastructure.Helpers;

/// <summary>
/// Normalizes optional from/to query dates for filtering: inclusive calendar range interpreted as UTC,
/// calendar-day boundaries (<c>from</c> at midnight UTC, <c>to</c> through end-of-day exclusive upper bound).
/// Missing <c>from</c> means no lower bound; missing <c>to</c> means no upper bound.
/// </summary>
public static class DateRangeFilter
{
    /// <summary>
    /// Returns normalized <paramref name="from"/> (start of that day, UTC) and exclusive <paramref name="to"/> (start of the following
    /// day, UTC), so a filter uses <c>date &gt;= from &amp;&amp; date &lt; to</c> and naturally includes the whole end day.
    /// </summary>
    public static (DateTime? FromNormalized, DateTime? ToExclusiveNormalized) Normalize(
        DateTime? from,
        DateTime? to)
    {
        // Only the calendar part is kept and relabelled UTC, with no time-zone conversion: 23:00
        // local on some day becomes 00:00 UTC of that same day.
        DateTime? fromUtc = from is null
            ? null
            : DateTime.SpecifyKind(from.Value.Date, DateTimeKind.Utc);
        // Adding one day turns the inclusive end day into an exclusive bound. For example, to =
        // the 5th gives date < the 6th 00:00, which keeps all of the 5th.
        DateTime? toExclusive = to is null
            ? null
            : DateTime.SpecifyKind(to.Value.Date.AddDays(1), DateTimeKind.Utc);
        return (fromUtc, toExclusive);
    }
}
