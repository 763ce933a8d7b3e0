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

    private static bool IsManual(string? sortMode)
        => string.Equals(sortMode?.Trim(), DisplaySettingsHelper.SortManual, StringComparison.OrdinalIgnoreCase);

    public static IOrderedQueryable<MediaAsset> ApplyMediaSort(IQueryable<MediaAsset> query, string sortMode)
        => IsManual(sortMode)
            ? query.OrderBy(m => m.DisplaySortOrder).ThenByDescending(m => m.UploadedAt)
            : query.OrderByDescending(m => m.UploadedAt);
}
