/*
 * Orders a list query by the display sort mode. In manual mode rows go by DisplaySortOrder with a
 * per-type tiebreak; otherwise they go by a per-type recency field, newest first. The result stays
 * IOrderedQueryable, so callers can chain more ordering or paging.
 */
using DorlaLio.Application.Helpers;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>Orders the public lists by the sort mode chosen in the display settings ("manual" = the admin's order, otherwise newest first).</summary>
internal static class DisplayOrderHelper
{
    public static IOrderedQueryable<Tournament> ApplyTournamentSort(IQueryable<Tournament> query, string sortMode)
        => IsManual(sortMode)
            ? query.OrderBy(t => t.DisplaySortOrder).ThenByDescending(t => t.StartDate)
            : query.OrderByDescending(t => t.StartDate);

    /// <summary>
    /// Articles without a PublishedAt fall back to CreatedAt, in both modes.
    /// </summary>
    public static IOrderedQueryable<NewsArticle> ApplyNewsSort(IQueryable<NewsArticle> query, string sortMode)
        => IsManual(sortMode)
            ? query.OrderBy(a => a.DisplaySortOrder).ThenByDescending(a => a.PublishedAt ?? a.CreatedAt)
            : query.OrderByDescending(a => a.PublishedAt ?? a.CreatedAt);

    /// <summary>
    /// Players differ from the other lists: manual ties go by Ranking ascending, while the default
    /// mode ignores ranking and shows the newest profiles first.
    /// </summary>
    public static IOrderedQueryable<PlayerProfile> ApplyPlayerSort(IQueryable<PlayerProfile> query, string sortMode)
        => IsManual(sortMode)
            ? query.OrderBy(p => p.DisplaySortOrder).ThenBy(p => p.Ranking)
            : query.OrderByDescending(p => p.CreatedAt);

    public static IOrderedQueryable<MediaAsset> ApplyMediaSort(IQueryable<MediaAsset> query, string sortMode)
        => IsManual(sortMode)
            ? query.OrderBy(m => m.DisplaySortOrder).ThenByDescending(m => m.UploadedAt)
            : query.OrderByDescending(m => m.UploadedAt);

    /// <summary>
    /// Null gives false. The mode is trimmed and compared ignoring case, so " Manual " still counts
    /// as manual.
    /// </summary>
    private static bool IsManual(string? sortMode)
        => string.Equals(sortMode?.Trim(), DisplaySettingsHelper.SortManual, StringComparison.OrdinalIgnoreCase);
}
