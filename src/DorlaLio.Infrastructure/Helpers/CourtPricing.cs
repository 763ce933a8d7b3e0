/*
 * Prices court bookings hour by hour from optional price bands stored as JSON on the court, and
 * computes a court's daily operating window. Bands pass through Normalize on both serialize and
 * deserialize, so RateAt only ever sees hours in range with FromHour different from ToHour.
 * PriceFor splits a booking at each clock hour and asks RateAt for each slot's rate. RateAt picks
 * the first band covering that hour or falls back to the court's HourlyRate. Both bands and the
 * operating window may wrap past midnight.
 */
using System.Text.Json;
using DorlaLio.Application.DTOs.Bookings;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>
/// يحسب سعر الحجز إذا دخل في نطاقين (فترات بأسعار مختلفة) — يُقسّم الساعات على كل نطاق حسب ساعاته.
/// </summary>
public static class CourtPricing
{
    /// <summary>
    /// An out-of-range hour falls back to 9 for opening and 22 for closing. Closing also accepts
    /// 24, meaning midnight at the end of the day.
    /// </summary>
    public static int NormalizeOpen(int hour) => hour is >= 0 and <= 23 ? hour : 9;
    public static int NormalizeClose(int hour) => hour is >= 0 and <= 24 ? hour : 22;

    /// <summary>
    /// Example: open 18 and close 2 crosses midnight. Close 24 never does, because it lies outside
    /// 0..23.
    /// </summary>
    public static bool CrossesMidnight(int openHour, int closeHour)
        => closeHour is >= 0 and <= 23 && closeHour < openHour;

    /// <summary>نافذة التشغيل الفعلية للتاريخ (تدعم الإغلاق بعد منتصف الليل).</summary>
    public static (DateTime Start, DateTime End) BusinessWindow(DateOnly date, int openHour, int closeHour)
    {
        var open = NormalizeOpen(openHour);
        var close = NormalizeClose(closeHour);
        var start = date.ToDateTime(new TimeOnly(open, 0));

        // Close 24 ends at the next day's 00:00, since TimeOnly cannot hold hour 24.
        if (close == 24)
            return (start, date.AddDays(1).ToDateTime(TimeOnly.MinValue));

        // Example: date D with open 18 and close 2 gives D 18:00 to D+1 02:00.
        var endDate = CrossesMidnight(open, close) ? date.AddDays(1) : date;
        var end = endDate.ToDateTime(new TimeOnly(close, 0));
        // This catches open equal to close. Example: open 9 and close 9 give a 24-hour window
        // ending at 09:00 the next day.
        if (end <= start)
            end = end.AddDays(1);

        return (start, end);
    }

    public static string? Serialize(IEnumerable<CourtPriceBandDto>? bands)
    {
        var list = Normalize(bands);
        // Returns null rather than an empty JSON array when no valid band remains.
        return list.Count == 0 ? null : JsonSerializer.Serialize(list, JsonOpts);
    }

    public static List<CourtPriceBandDto> Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<CourtPriceBandDto>();
        // Any failure while parsing yields an empty list, so a court with unreadable bands is
        // priced at HourlyRate alone.
        try
        {
            return Normalize(JsonSerializer.Deserialize<List<CourtPriceBandDto>>(json, JsonOpts) ?? new List<CourtPriceBandDto>());
        }
        catch
        {
            return new List<CourtPriceBandDto>();
        }
    }

    /// <summary>سعر الساعة في ساعة معيّنة (بدون التاريخ).</summary>
    public static decimal RateAt(Court court, DateTime instant)
    {
        var hour = instant.Hour;
        // Bands are re-read from PriceBandsJson on every call and searched in stored order, so
        // where bands overlap the first one listed wins. Only the hour of instant matters.
        foreach (var band in Deserialize(court.PriceBandsJson))
        {
            if (Contains(band, hour))
                return band.Rate;
        }
        return court.HourlyRate;
    }

    /// <summary>يقسّم المدة ساعة بساعة ويحسب الإجمالي باستخدام سعر كل ساعة من النطاق المناسب.</summary>
    public static decimal PriceFor(Court court, DateTime start, DateTime end)
    {
        if (end <= start) return 0m;
        decimal total = 0m;
        var cursor = start;
        // Example: HourlyRate 60 with a band from 18 to 22 at 100, booking 17:30 to 19:00. The
        // slot 17:30–18:00 costs 0.5 × 60 = 30 and the slot 18:00–19:00 costs 1 × 100 = 100, for a
        // total of 130.
        while (cursor < end)
        {
            // Building the boundary from Date plus whole hours rolls over from 23:xx to the next
            // day's 00:00, so bookings past midnight are split correctly.
            var nextHour = cursor.Date.AddHours(cursor.Hour + 1);
            var slotEnd = nextHour < end ? nextHour : end;
            var hours = (decimal)(slotEnd - cursor).TotalHours;
            total += hours * RateAt(court, cursor);
            cursor = slotEnd;
        }
        // decimal.Round with two places uses banker's rounding, sending midpoints to the even
        // digit.
        return decimal.Round(total, 2);
    }

    private static bool Contains(CourtPriceBandDto band, int hour)
    {
        // Equal hours cover nothing.
        if (band.ToHour == band.FromHour) return false;
        // ToHour may be 24, so a band from 18 to 24 covers hours 18 through 23.
        if (band.ToHour > band.FromHour)
            return hour >= band.FromHour && hour < band.ToHour;
        // مثلاً من 18 إلى 2
        return hour >= band.FromHour || hour < band.ToHour;
    }

    /// <summary>
    /// Drops bands with a negative rate, a FromHour outside 0..23, a ToHour outside 0..24, or equal
    /// hours. Each kept band is rebuilt with only FromHour, ToHour and Rate, and null input gives
    /// an empty list.
    /// </summary>
    private static List<CourtPriceBandDto> Normalize(IEnumerable<CourtPriceBandDto>? bands)
    {
        var list = new List<CourtPriceBandDto>();
        if (bands == null) return list;
        foreach (var b in bands)
        {
            if (b.Rate < 0) continue;
            var fromHour = b.FromHour is >= 0 and <= 23 ? b.FromHour : -1;
            var toHour = b.ToHour is >= 0 and <= 24 ? b.ToHour : -1;
            if (fromHour < 0 || toHour < 0 || fromHour == toHour) continue;
            list.Add(new CourtPriceBandDto { FromHour = fromHour, ToHour = toHour, Rate = b.Rate });
        }
        return list;
    }

    /// <summary>
    /// Serialize and Deserialize share these camelCase options so stored property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
