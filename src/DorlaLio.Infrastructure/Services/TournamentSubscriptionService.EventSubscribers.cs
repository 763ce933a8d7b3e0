/*
 * Holds two admin-facing operations of the tournament subscription service, both working through
 * the shared _db context. One checks organizer access, resolves an event and a player profile,
 * then deletes every subscription in the tournament whose metadata matches that profile and the
 * event's category. The other lets admins search users who have player profiles, returning at most
 * 12 merge candidates.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

public partial class TournamentSubscriptionService : ITournamentSubscriptionService
{
    public async Task<ApiResponse<bool>> RemoveSubscriptionsByPlayerProfileAsync(
        string actorUserId,
        string actorRole,
        Guid tournamentId,
        Guid eventId,
        Guid playerProfileId)
    {
        // Access is checked before any data is read, so an unauthorized caller learns nothing
        // about the event or the player.
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, actorUserId, actorRole))
            return ApiResponse<bool>.Fail("Access denied.");

        // Filtering by both ids means an event that belongs to another tournament fails the same
        // way as a missing one.
        var tournamentEvent = await _db.TournamentEvents
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);

        if (tournamentEvent is null)
            return ApiResponse<bool>.Fail("المسابقة غير موجودة.");

        var profile = await _db.PlayerProfiles
            .AsNoTracking()
            .Where(p => p.Id == playerProfileId)
            .Select(p => new { p.Id, p.UserId })
            .FirstOrDefaultAsync();

        if (profile is null)
            return ApiResponse<bool>.Fail("اللاعب غير موجود.");

        // A null event name becomes an empty category string, which is still passed to the
        // matcher.
        var category = (tournamentEvent.Name ?? string.Empty).Trim();
        // Every subscription of the tournament is loaded into memory first, because the metadata
        // check is a C# helper that runs per row on the JSON rather than in the database query.
        var subscriptions = (await _db.TournamentSubscriptions
                .Where(s => s.TournamentId == tournamentId)
                .ToListAsync())
            .Where(s => TournamentSportsDisclaimerHelper.SubscriptionTargetsProfile(
                s.MetadataJson,
                category,
                profile.Id,
                profile.UserId))
            .ToList();

        // When nothing matches, saving is skipped but the result is still Ok(true), so true does
        // not mean anything was removed.
        if (subscriptions.Count > 0)
        {
            _db.TournamentSubscriptions.RemoveRange(subscriptions);
            await _db.SaveChangesAsync();
        }

        return ApiResponse<bool>.Ok(true);
    }

    public async Task<ApiResponse<IEnumerable<MergeTargetDto>>> SearchMergeTargetsAsync(
        string? search,
        string userRole)
    {
        if (!OrganizerAuthorization.IsAdmin(userRole))
            return ApiResponse<IEnumerable<MergeTargetDto>>.Fail("Access denied.");

        var query = (search ?? string.Empty).Trim();
        // Input is trimmed first, so " a " becomes "a" with length 1 and returns an empty success
        // list.
        if (query.Length < 2)
            return ApiResponse<IEnumerable<MergeTargetDto>>.Ok(Array.Empty<MergeTargetDto>());

        // The inner join drops users without a profile. Emails ending in the guest suffix are
        // excluded, while a null email is kept. The display name prefers the non-empty Arabic
        // profile name over the user's own name.
        var users = _db.Users
            .AsNoTracking()
            .Join(_db.PlayerProfiles.AsNoTracking(),
                u => u.Id,
                p => p.UserId,
                (u, p) => new { u, p })
            .Where(x =>
                (x.u.Email == null || !x.u.Email.EndsWith("@guest.welmera.local"))
                && (x.u.FullName.Contains(query)
                    || (x.p.FullNameAr != null && x.p.FullNameAr.Contains(query))
                    || (x.p.FullNameEn != null && x.p.FullNameEn.Contains(query))))
            .OrderBy(x => x.u.FullName)
            .Take(12)
            .Select(x => new MergeTargetDto
            {
                UserId = x.u.Id,
                FullName = string.IsNullOrEmpty(x.p.FullNameAr) ? x.u.FullName : x.p.FullNameAr!,
                AvatarUrl = x.p.AvatarUrl
            });

        var list = await users.ToListAsync();
        return ApiResponse<IEnumerable<MergeTargetDto>>.Ok(list);
    }
}
