/*
 * Merges a guest player, known only by name, into a registered account within one tournament, as
 * an admin-only action. It checks the request and the target account, then finds guest profiles
 * whose account email carries the guest suffix and whose name matches. It then points
 * subscriptions, match slots, match winners, predictions, prediction entries and the tournament's
 * champion pick at the target profile. A running count of subscription and slot edits decides the
 * result: with none, the call fails without saving; otherwise one SaveChangesAsync commits every
 * tracked edit.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Helpers;

namespace DorlaLio.Infrastructure.Services;

public partial class TournamentSubscriptionService : ITournamentSubscriptionService
{
    public async Task<ApiResponse<bool>> AdminMergeGuestWithRegisteredAsync(
        Guid tournamentId,
        MergeGuestPartnerRequest request,
        string actorRole,
        CancellationToken ct = default)
    {
        if (!OrganizerAuthorization.IsAdmin(actorRole))
            return ApiResponse<bool>.Fail("هذا الإجراء للمشرف فقط.");

        // A null name becomes empty before trimming, so a missing or whitespace-only name fails
        // the length check.
        var guestName = (request.GuestName ?? string.Empty).Trim();
        if (guestName.Length == 0)
            return ApiResponse<bool>.Fail("اسم الضيف مطلوب.");

        if (string.IsNullOrWhiteSpace(request.TargetUserId))
            return ApiResponse<bool>.Fail("اختر الحساب.");

        var targetUser = await _db.Users.FirstOrDefaultAsync(u => u.Id == request.TargetUserId);
        if (targetUser == null)
            return ApiResponse<bool>.Fail("الحساب غير موجود.");

        // The target must be a real account, so an account with the guest email suffix is refused.
        // This test ignores case.
        if (targetUser.Email != null && targetUser.Email.EndsWith("@guest.welmera.local", StringComparison.OrdinalIgnoreCase))
            return ApiResponse<bool>.Fail("اختر الحساب المسجّل، وليس حساب الضيف.");

        var targetProfile = await _db.PlayerProfiles.FirstOrDefaultAsync(p => p.UserId == targetUser.Id);
        if (targetProfile == null)
            return ApiResponse<bool>.Fail("الحساب ليس له ملف لاعب.");

        // The email filter runs in the database. SamePersonName runs in memory after ToListAsync,
        // and a profile matches if any of its three name fields matches the guest name.
        var guestProfiles = (await _db.PlayerProfiles
            .Join(_db.Users, p => p.UserId, u => u.Id, (p, u) => new { p, u })
            .Where(x => x.u.Email != null && x.u.Email.EndsWith("@guest.welmera.local"))
            .Select(x => new
            {
                x.p.Id,
                x.p.UserId,
                x.u.FullName,
                x.p.FullNameAr,
                x.p.FullNameEn,
            })
            .ToListAsync())
            .Where(g => SamePersonName(g.FullName, guestName)
                || SamePersonName(g.FullNameAr, guestName)
                || SamePersonName(g.FullNameEn, guestName))
            .ToList();

        var guestProfileIds = guestProfiles.Select(g => g.Id).ToHashSet();
        var guestUserIds = guestProfiles.Select(g => g.UserId).ToHashSet();

        var subs = await _db.TournamentSubscriptions
            .Where(s => s.TournamentId == tournamentId)
            .ToListAsync();

        var changes = 0;

        // A subscription involves the guest if its free-text partner name matches or its partner
        // profile is one of the guest profiles.
        foreach (var sub in subs)
        {
            var nameMatch = SamePersonName(sub.PartnerGuestName, guestName);
            var profileMatch =
                sub.PartnerPlayerProfileId is Guid pid && guestProfileIds.Contains(pid);

            if (!nameMatch && !profileMatch)
                continue;

            // When the target owns the subscription, the guest was the target's own partner. The
            // partner is cleared rather than set to the target, which would make them partner
            // themselves. The profile id is cleared only when it was the guest's, so a name-only
            // match keeps any other profile id.
            if (sub.UserId == targetUser.Id)
            {
                sub.PartnerGuestName = null;
                if (profileMatch)
                    sub.PartnerPlayerProfileId = null;
                changes++;
                continue;
            }

            // For any other owner, the guest partner is replaced by the target profile and the
            // free-text name is dropped.
            sub.PartnerPlayerProfileId = targetProfile.Id;
            sub.PartnerGuestName = null;
            changes++;
        }

        // ToList snapshots the guest-owned solo subscriptions before the loop body changes their
        // owners.
        foreach (var sub in subs.Where(s =>
                     guestUserIds.Contains(s.UserId)
                     && s.PartnerGuestName == null
                     && s.PartnerPlayerProfileId == null).ToList())
        {
            // Divisions are compared after normalization. Because owners reassigned earlier in
            // this loop already count as the target's, two guest subscriptions in the same
            // division end with the first moved to the target and the second removed.
            if (subs.Any(o => o.UserId == targetUser.Id && TournamentRegistrationPolicy.NormalizeDivision(o.CompetitionCategory) == TournamentRegistrationPolicy.NormalizeDivision(sub.CompetitionCategory)))
            {
                _db.TournamentSubscriptions.Remove(sub);
                changes++;
                continue;
            }

            sub.UserId = targetUser.Id;
            changes++;
        }

        // Match, prediction and champion data are keyed by profile, so this block runs only when
        // guest profiles were found.
        if (guestProfileIds.Count > 0)
        {
            var matchIds = await _db.Matches
                .Where(m => m.TournamentId == tournamentId)
                .Select(m => m.Id)
                .ToListAsync();

            if (matchIds.Count > 0)
            {
                var guestSlots = await _db.MatchPlayers
                    .Where(p => matchIds.Contains(p.MatchId) && guestProfileIds.Contains(p.PlayerProfileId))
                    .ToListAsync();

                // All slots of the tournament's matches are loaded, then filtered in memory for
                // the target profile on the same match and side.
                var targetSlots = await _db.MatchPlayers
                    .Where(p => matchIds.Contains(p.MatchId))
                    .ToListAsync();

                foreach (var slot in guestSlots)
                {
                    var alreadyHasTarget = targetSlots.Any(p =>
                        p.MatchId == slot.MatchId
                        && p.Side == slot.Side
                        && p.PlayerProfileId == targetProfile.Id);

                    // The target already holds this side of the match, so the guest slot is
                    // deleted instead of duplicating the target.
                    if (alreadyHasTarget)
                    {
                        _db.MatchPlayers.Remove(slot);
                        changes++;
                        continue;
                    }

                    slot.PlayerProfileId = targetProfile.Id;
                    changes++;
                }

                // Winner rewrites are saved with the rest, but they are not counted in changes.
                var results = await _db.MatchResults
                    .Where(r => matchIds.Contains(r.MatchId)
                        && r.WinnerPlayerProfileId != null
                        && guestProfileIds.Contains(r.WinnerPlayerProfileId.Value))
                    .ToListAsync();

                foreach (var result in results)
                    result.WinnerPlayerProfileId = targetProfile.Id;
            }

            // Prediction rewrites are not counted in changes either, so on their own they cannot
            // make the merge succeed.
            var predictions = await _db.Predictions
                .Where(p => p.TournamentId == tournamentId
                    && guestProfileIds.Contains(p.PredictedWinnerPlayerProfileId))
                .ToListAsync();

            foreach (var prediction in predictions)
                prediction.PredictedWinnerPlayerProfileId = targetProfile.Id;

            var entryIds = await _db.TournamentPredictionEntries
                .Where(e => e.TournamentId == tournamentId)
                .Select(e => e.Id)
                .ToListAsync();

            if (entryIds.Count > 0)
            {
                var guestEntryPlayers = await _db.TournamentPredictionEntryPlayers
                    .Where(p => entryIds.Contains(p.EntryId) && guestProfileIds.Contains(p.PlayerProfileId))
                    .ToListAsync();

                var existingTargetEntries = (await _db.TournamentPredictionEntryPlayers
                    .Where(p => entryIds.Contains(p.EntryId) && p.PlayerProfileId == targetProfile.Id)
                    .Select(p => p.EntryId)
                    .ToListAsync())
                    .ToHashSet();

                // Each moved row adds its entry to the set, so a second guest row in the same
                // entry is deleted rather than duplicated.
                foreach (var ep in guestEntryPlayers)
                {
                    if (existingTargetEntries.Contains(ep.EntryId))
                    {
                        _db.TournamentPredictionEntryPlayers.Remove(ep);
                        continue;
                    }

                    ep.PlayerProfileId = targetProfile.Id;
                    existingTargetEntries.Add(ep.EntryId);
                }
            }

            var tournament = await _db.Tournaments
                .FirstOrDefaultAsync(t => t.Id == tournamentId);
            // The tournament-level champion pick moves to the target only if it named a guest
            // profile; a missing tournament is skipped.
            if (tournament?.PredictionChampionPlayerProfileId is Guid cid
                && guestProfileIds.Contains(cid))
                tournament.PredictionChampionPlayerProfileId = targetProfile.Id;
        }

        // When no counted edit was made, the call returns a failure before saving, so the
        // uncounted winner and prediction edits are not saved.
        if (changes == 0)
            return ApiResponse<bool>.Fail("لم يُعثر على هذا الضيف في البطولة.");

        // One save commits all removals and reassignments together.
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true);
    }
}
