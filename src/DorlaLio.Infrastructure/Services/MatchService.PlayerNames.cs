/*
 * Looks up display names and avatar images for match players by joining player profiles with their
 * users. The name map covers each participant and recorded winner in one query, taking the English
 * name, then the Arabic name, then the user name, and finally "Player". Avatar enrichment fills
 * blank avatars on already-built DTOs in place by matching normalized names against profiles that
 * have an avatar. Both methods skip the database when they have nothing to resolve.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Identity;
namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    private async Task<Dictionary<Guid, string>> BuildPlayerNameMapAsync(IEnumerable<Match> matches)
    {
        // Winner ids are added on their own, so a winner who is missing from the players list
        // still gets a name.
        var profileIds = matches.SelectMany(m => m.Players.Select(p => p.PlayerProfileId))
            .Concat(matches
                .Where(m => m.Result != null && m.Result.WinnerPlayerProfileId.HasValue)
                .Select(m => m.Result!.WinnerPlayerProfileId!.Value))
            .Distinct()
            .ToList();
        if (profileIds.Count == 0) return new Dictionary<Guid, string>();
        // Ids without a joined profile and user are left out of the map, so callers must handle
        // missing keys.
        return await (from profile in _db.PlayerProfiles
                      join user in _db.Users on profile.UserId equals user.Id
                      where profileIds.Contains(profile.Id)
                      select new { profile.Id, Name = profile.FullNameEn ?? profile.FullNameAr ?? user.FullName })
            .ToDictionaryAsync(x => x.Id, x => string.IsNullOrWhiteSpace(x.Name) ? "Player" : x.Name);
    }

    private async Task EnrichMatchPlayerAvatarsAsync(IReadOnlyList<MatchDto> matches)
    {
        var missing = matches.SelectMany(m => m.Players)
            .Where(p => string.IsNullOrWhiteSpace(p.AvatarUrl) && !string.IsNullOrWhiteSpace(p.PlayerName))
            .ToList();
        if (missing.Count == 0) return;
        // Every profile with an avatar is loaded, because names are matched loosely in memory
        // rather than in SQL.
        var rows = await (from pp in _db.PlayerProfiles.AsNoTracking()
                          join u in _db.Users on pp.UserId equals u.Id
                          where pp.AvatarUrl != null && pp.AvatarUrl != ""
                          select new { pp.AvatarUrl, u.FullName, pp.FullNameEn, pp.FullNameAr, u.Email })
            .ToListAsync();
        if (rows.Count == 0) return;
        // Each profile gives up to three distinct name keys. Profiles with no key or with a URL
        // containing either excluded host are dropped.
        var catalog = rows
            .Select(x => new
            {
                Url = x.AvatarUrl,
                IsGuest = (x.Email ?? "").EndsWith("@guest.welmera.local", StringComparison.OrdinalIgnoreCase),
                Keys = new[] { NormalizePlayerName(x.FullNameEn), NormalizePlayerName(x.FullNameAr), NormalizePlayerName(x.FullName) }
                    .Where(k => k.Length > 0).Distinct().ToArray()
            })
            .Where(x => x.Keys.Length > 0 && !string.IsNullOrWhiteSpace(x.Url))
            .Where(x => !x.Url!.Contains("pravatar", StringComparison.OrdinalIgnoreCase)
                     && !x.Url!.Contains("ui-avatars", StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var player in missing)
        {
            var key = NormalizePlayerName(player.PlayerName);
            if (key.Length == 0) continue;
            // Non-guest profiles come before guests, then exact keys before prefix matches. For
            // "ali hassan", a non-guest "ali hassan" beats a guest "ali".
            var hit = catalog
                .Where(c => c.Keys.Any(k => NamesMatch(key, k)))
                .OrderBy(c => c.IsGuest ? 1 : 0)
                .ThenBy(c => c.Keys.Any(k => k == key) ? 0 : 1)
                .FirstOrDefault();
            if (hit != null) player.AvatarUrl = hit.Url;
        }
    }

    /// <summary>
    /// Trims, lowercases and collapses runs of spaces, so "  Ali   Hassan " becomes "ali hassan";
    /// null gives an empty string.
    /// </summary>
    private static string NormalizePlayerName(string? name) =>
        string.Join(' ', (name ?? string.Empty).Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A prefix only counts when it ends at a word boundary, so "ali" matches "ali hassan" but not
    /// "alia".
    /// </summary>
    private static bool NamesMatch(string key, string other) =>
        key == other || key.StartsWith(other + " ", StringComparison.Ordinal) || other.StartsWith(key + " ", StringComparison.Ordinal);
}
