using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Analytics;

namespace DorlaLio.Application.Interfaces;

/// <summary>
/// TrackVisitAsync returns a bare Task because its summary says it never throws. Callers need not
/// wrap it or check a result.
/// </summary>
public interface IAnalyticsService
{
    /// <summary>Records a page visit. Best-effort — never throws.</summary>
    Task TrackVisitAsync(TrackVisitRequest request, string? userId,
        string? ipAddress, string? userAgent);

    // ── Admin dashboard ───────────────────────────────────────────────────────
    Task<ApiResponse<SiteTrafficDto>> GetTrafficAsync();
}
