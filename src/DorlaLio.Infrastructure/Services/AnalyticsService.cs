/*
 * Records site visits and reports traffic totals from the SiteVisits and UserLoginEvents tables.
 * TrackVisitAsync drops malformed visitor keys and repeat visits inside a dedup window, then
 * stores a capped copy of the request details. GetTrafficAsync builds today, week and all-time
 * counts through PeriodAsync, plus the 50 newest logins and visits.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Analytics;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services;

public class AnalyticsService : IAnalyticsService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Visits from the same visitor key within this span of a stored visit are not stored again.
    /// </summary>
    private static readonly TimeSpan VisitDedupWindow = TimeSpan.FromMinutes(20);

    public AnalyticsService(AppDbContext db)
    {
        _db = db;
    }

    public async Task TrackVisitAsync(TrackVisitRequest request, string? userId, string? ipAddress, string? userAgent)
    {
        var visitorKey = (request.VisitorKey ?? string.Empty).Trim();
        // Keys under 8 or over 64 characters after trimming are dropped silently, with nothing
        // saved and no error raised.
        if (string.IsNullOrWhiteSpace(visitorKey) || visitorKey.Length < 8 || visitorKey.Length > 64)
        {
            return;
        }

        var now = DateTime.UtcNow;
        var recentCutoff = now - VisitDedupWindow;
        // The check is by visitor key only, so a change of path, user or IP within 20 minutes is
        // not recorded.
        var visitedRecently = await _db.SiteVisits.AnyAsync(
            v => v.VisitorKey == visitorKey && v.OccurredAt >= recentCutoff);
        if (visitedRecently)
        {
            return;
        }

        _db.SiteVisits.Add(new SiteVisit
        {
            Id = Guid.NewGuid(),
            VisitorKey = visitorKey,
            UserId = string.IsNullOrWhiteSpace(userId) ? null : userId,
            Path = Trim(request.Path, 300),
            UserAgent = Trim(userAgent, 300),
            IpAddress = Trim(ipAddress, 64),
            OccurredAt = now
        });

        await _db.SaveChangesAsync();
    }

    public async Task<ApiResponse<SiteTrafficDto>> GetTrafficAsync()
    {
        var now = DateTime.UtcNow;
        // Day boundaries use a fixed UTC+3 offset. For example, 22:30 UTC becomes 01:30 local the
        // next day, so today starts at that day's local midnight, which is 21:00 UTC on the
        // current UTC date.
        var localNow = now.AddHours(3);
        var todayStartUtc = localNow.Date.AddHours(-3);
        // The week covers seven local days, today included.
        var weekStartUtc = todayStartUtc.AddDays(-6);

        var dto = new SiteTrafficDto
        {
            Today = await PeriodAsync(todayStartUtc, now),
            Week = await PeriodAsync(weekStartUtc, now),
            AllTime = await PeriodAsync(null, now),
            RecentLogins = await _db.UserLoginEvents.AsNoTracking()
                .OrderByDescending(l => l.OccurredAt)
                .Take(50)
                .Select(l => new TrafficLoginRowDto
                {
                    UserId = l.UserId,
                    FullName = l.FullName,
                    Email = l.Email,
                    OccurredAt = l.OccurredAt
                })
                .ToListAsync(),
            RecentVisits = await _db.SiteVisits.AsNoTracking()
                .OrderByDescending(v => v.OccurredAt)
                .Take(50)
                .Select(v => new TrafficVisitRowDto
                {
                    VisitorKey = v.VisitorKey,
                    UserId = v.UserId,
                    LoggedIn = v.UserId != null,
                    Path = v.Path,
                    OccurredAt = v.OccurredAt
                })
                .ToListAsync()
        };

        return ApiResponse<SiteTrafficDto>.Ok(dto);
    }

    /// <summary>
    /// A null start counts from the earliest record. Both bounds are inclusive, and each figure
    /// comes from its own database query.
    /// </summary>
    private async Task<TrafficPeriodDto> PeriodAsync(DateTime? fromUtc, DateTime toUtc)
    {
        var visitsQuery = _db.SiteVisits.AsNoTracking();
        var loginsQuery = _db.UserLoginEvents.AsNoTracking();

        if (fromUtc.HasValue)
        {
            visitsQuery = visitsQuery.Where(v => v.OccurredAt >= fromUtc.Value);
            loginsQuery = loginsQuery.Where(l => l.OccurredAt >= fromUtc.Value);
        }

        visitsQuery = visitsQuery.Where(v => v.OccurredAt <= toUtc);
        loginsQuery = loginsQuery.Where(l => l.OccurredAt <= toUtc);

        return new TrafficPeriodDto
        {
            Visits = await visitsQuery.CountAsync(),
            UniqueVisitors = await visitsQuery.Select(v => v.VisitorKey).Distinct().CountAsync(),
            Logins = await loginsQuery.CountAsync()
        };
    }

    private static string? Trim(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var t = value.Trim();
        // Whitespace-only input gives null; other text is trimmed first and then cut to at most
        // max characters.
        return t.Length <= max ? t : t[..max];
    }
}
