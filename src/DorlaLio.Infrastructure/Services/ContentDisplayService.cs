/*
 * Stores platform-wide sort and layout settings as JSON in a single settings row, and lets an
 * admin list and manually order items in four sections: news, tournaments, players and media.
 * Reading and updating settings both go through EnsureSettingsRowAsync, which creates a defaults
 * row on first use, and DisplaySettingsHelper parses, merges and serializes the JSON. The reorder
 * listing and ReorderAsync share the same section names, matched after trimming and lower-casing.
 * Both use the DisplaySortOrder column, which the listing queries sort by first.
 */
using DorlaLio.Application.DTOs;
using DorlaLio.Application.Helpers;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace DorlaLio.Infrastructure.Services;

public class ContentDisplayService : IContentDisplayService
{
    private readonly AppDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;

    public ContentDisplayService(AppDbContext db, UserManager<ApplicationUser> userManager)
    {
        _db = db;
        _userManager = userManager;
    }

    public async Task<PlatformDisplaySettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        // The first call on an empty settings table inserts the defaults row before parsing it.
        var row = await EnsureSettingsRowAsync(cancellationToken);
        return DisplaySettingsHelper.Parse(row.SettingsJson);
    }

    public async Task<PlatformDisplaySettingsDto> UpdateSettingsAsync(UpdatePlatformDisplaySettingsRequest request, CancellationToken cancellationToken = default)
    {
        var row = await EnsureSettingsRowAsync(cancellationToken);
        var current = DisplaySettingsHelper.Parse(row.SettingsJson);

        // Partial update: a request field that is null, empty or whitespace keeps the current
        // value, so a client can change one mode without resending the rest.
        if (!string.IsNullOrWhiteSpace(request.NewsSortMode)) current.NewsSortMode = request.NewsSortMode;
        if (!string.IsNullOrWhiteSpace(request.NewsLayoutMode)) current.NewsLayoutMode = request.NewsLayoutMode;
        if (!string.IsNullOrWhiteSpace(request.TournamentsSortMode)) current.TournamentsSortMode = request.TournamentsSortMode;
        if (!string.IsNullOrWhiteSpace(request.TournamentsLayoutMode)) current.TournamentsLayoutMode = request.TournamentsLayoutMode;
        if (!string.IsNullOrWhiteSpace(request.PlayersSortMode)) current.PlayersSortMode = request.PlayersSortMode;
        if (!string.IsNullOrWhiteSpace(request.PlayersLayoutMode)) current.PlayersLayoutMode = request.PlayersLayoutMode;
        if (!string.IsNullOrWhiteSpace(request.MediaSortMode)) current.MediaSortMode = request.MediaSortMode;
        if (!string.IsNullOrWhiteSpace(request.MediaLayoutMode)) current.MediaLayoutMode = request.MediaLayoutMode;

        // Merging with defaults after the edits fills any setting still missing from the stored
        // JSON, and the merged object is both saved and returned.
        var merged = DisplaySettingsHelper.MergeWithDefaults(current);
        row.SettingsJson = DisplaySettingsHelper.Serialize(merged);
        row.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(cancellationToken);
        return merged;
    }

    public async Task<IReadOnlyList<DisplayReorderItemDto>> GetReorderItemsAsync(string section, CancellationToken cancellationToken = default)
    {
        // Section matching ignores case and surrounding spaces, so " News " selects news, and any
        // other name throws ArgumentException.
        return section.Trim().ToLowerInvariant() switch
        {
            "news" => await GetNewsReorderItemsAsync(cancellationToken),
            "tournaments" => await GetTournamentReorderItemsAsync(cancellationToken),
            "players" => await GetPlayerReorderItemsAsync(cancellationToken),
            "media" => await GetMediaReorderItemsAsync(cancellationToken),
            _ => throw new ArgumentException("Unknown section. Use news, tournaments, players, or media.")
        };
    }

    public async Task ReorderAsync(DisplayReorderRequest request, CancellationToken cancellationToken = default)
    {
        // Maps each id to its position in the list, keeping the first occurrence of duplicates;
        // for example [7, 3, 7, 9] gives 7→0, 3→1, 9→2, and those positions become
        // DisplaySortOrder.
        var order = request.OrderedIds
            .Distinct()
            .Select((id, index) => (id, index))
            .ToDictionary(x => x.id, x => x.index);
        var ids = order.Keys.ToList();

        switch (request.Section.Trim().ToLowerInvariant())
        {
            case "news":
                // Ids with no matching row are ignored, and rows not named in the request keep
                // their old DisplaySortOrder, which can tie with the new values.
                foreach (var a in await _db.NewsArticles.Where(a => ids.Contains(a.Id)).ToListAsync(cancellationToken))
                    a.DisplaySortOrder = order[a.Id];
                break;
            case "tournaments":
                foreach (var t in await _db.Tournaments.Where(t => ids.Contains(t.Id)).ToListAsync(cancellationToken))
                    t.DisplaySortOrder = order[t.Id];
                break;
            case "players":
                foreach (var p in await _db.PlayerProfiles.Where(p => ids.Contains(p.Id)).ToListAsync(cancellationToken))
                    p.DisplaySortOrder = order[p.Id];
                break;
            case "media":
                foreach (var m in await _db.MediaAssets.Where(m => ids.Contains(m.Id)).ToListAsync(cancellationToken))
                    m.DisplaySortOrder = order[m.Id];
                break;
            default:
                throw new ArgumentException("Unknown section. Use news, tournaments, players, or media.");
        }

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the first settings row, creating and saving one filled with defaults if none exists,
    /// so even GetSettingsAsync can write to the database.
    /// </summary>
    private async Task<PlatformDisplaySettings> EnsureSettingsRowAsync(CancellationToken cancellationToken)
    {
        var row = await _db.PlatformDisplaySettings.FirstOrDefaultAsync(cancellationToken);
        if (row != null) return row;

        row = new PlatformDisplaySettings
        {
            SettingsJson = DisplaySettingsHelper.Serialize(DisplaySettingsHelper.Defaults()),
            UpdatedAt = DateTime.UtcNow
        };
        _db.PlatformDisplaySettings.Add(row);
        await _db.SaveChangesAsync(cancellationToken);
        return row;
    }

    private async Task<List<DisplayReorderItemDto>> GetNewsReorderItemsAsync(CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // Lists only published articles whose publish date is unset or already reached, newest
        // first among equal sort orders, capped at 500.
        return await _db.NewsArticles
            .Where(a => a.IsPublished && (!a.PublishedAt.HasValue || a.PublishedAt <= now))
            .OrderBy(a => a.DisplaySortOrder)
            .ThenByDescending(a => a.PublishedAt ?? a.CreatedAt)
            .Select(a => new DisplayReorderItemDto
            {
                Id = a.Id,
                Title = a.Title,
                Subtitle = a.PublishedAt.HasValue
                    ? a.PublishedAt.Value.ToString("yyyy-MM-dd")
                    : a.CreatedAt.ToString("yyyy-MM-dd"),
                DisplaySortOrder = a.DisplaySortOrder
            })
            .Take(500)
            .ToListAsync(cancellationToken);
    }

    private async Task<List<DisplayReorderItemDto>> GetTournamentReorderItemsAsync(CancellationToken cancellationToken)
    {
        // Tournaments flagged IsExternalPrediction are left out of the manual ordering list.
        return await _db.Tournaments
            .Where(t => !t.IsExternalPrediction)
            .OrderBy(t => t.DisplaySortOrder)
            .ThenByDescending(t => t.StartDate)
            .Select(t => new DisplayReorderItemDto
            {
                Id = t.Id,
                Title = t.Name,
                Subtitle = t.StartDate.ToString("yyyy-MM-dd"),
                DisplaySortOrder = t.DisplaySortOrder
            })
            .Take(500)
            .ToListAsync(cancellationToken);
    }

    private async Task<List<DisplayReorderItemDto>> GetPlayerReorderItemsAsync(CancellationToken cancellationToken)
    {
        // The 500 cap is applied before guest and missing users are filtered out, so fewer than
        // 500 items can come back even when more profiles exist.
        var profiles = await _db.PlayerProfiles
            .OrderBy(p => p.DisplaySortOrder)
            .ThenBy(p => p.Ranking)
            .Take(500)
            .ToListAsync(cancellationToken);

        var userIds = profiles.Select(p => p.UserId).ToList();
        // Looks up names for the loaded profiles only, excluding accounts whose email ends with
        // the guest domain; accounts with no email are kept.
        var users = await _userManager.Users
            .Where(u => userIds.Contains(u.Id) && (u.Email == null || !u.Email!.EndsWith("@guest.welmera.local")))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, cancellationToken);

        // Profiles whose user is missing or excluded are dropped, and when a kept user's FullName
        // is null the title falls back to the profile's country.
        return profiles
            .Where(p => users.ContainsKey(p.UserId))
            .Select(p => new DisplayReorderItemDto
            {
                Id = p.Id,
                Title = users.GetValueOrDefault(p.UserId) ?? p.Country,
                Subtitle = $"ترتيب #{p.Ranking} — {p.Country}",
                DisplaySortOrder = p.DisplaySortOrder
            })
            .ToList();
    }

    private async Task<List<DisplayReorderItemDto>> GetMediaReorderItemsAsync(CancellationToken cancellationToken)
    {
        // Soft-deleted media are excluded, and ties on sort order show the most recently uploaded
        // first.
        return await _db.MediaAssets
            .Where(m => !m.IsDeleted)
            .OrderBy(m => m.DisplaySortOrder)
            .ThenByDescending(m => m.UploadedAt)
            .Select(m => new DisplayReorderItemDto
            {
                Id = m.Id,
                Title = m.FileName,
                Subtitle = m.ContentType,
                DisplaySortOrder = m.DisplaySortOrder
            })
            .Take(500)
            .ToListAsync(cancellationToken);
    }
}
