/*
 * Lets organizers edit a competition's draw by hand: swap two slots, fill or empty one slot, swap
 * a wrong player profile for the right one across matches, and mark a player's availability in one
 * match. Each method loads the matches with their players through the shared context, checks
 * organizer access to the tournament, changes the tracked MatchPlayer rows and saves. The draw
 * methods then re-run knockout bye completion and return the refreshed draw from ListDrawAsync.
 * Availability changes can complete a match as a walkover or cancel it.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    public async Task<ApiResponse<IEnumerable<MatchDto>>> SwapDrawSlotsAsync(
        SwapDrawSlotsRequest request,
        string userId,
        string userRole
    )
    {
        // Both matches are loaded with their players because the swap moves MatchPlayer rows
        // between the two Players collections. A missing match, a match in another tournament, no
        // access or a completed match each stop the call before anything changes.
        var from = await _db
            .Matches.Include(m => m.Players)
            .FirstOrDefaultAsync(m => m.Id == request.FromMatchId);

        var to = await _db
            .Matches.Include(m => m.Players)
            .FirstOrDefaultAsync(m => m.Id == request.ToMatchId);

        if (from == null || to == null)
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Match not found.");

        if (from.TournamentId != to.TournamentId)
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Matches must be in the same tournament.");

        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, from.TournamentId, userId, userRole))
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Access denied.");

        if (from.Status == MatchStatus.Completed || to.Status == MatchStatus.Completed)
            return ApiResponse<IEnumerable<MatchDto>>.Fail("لا يمكن تحريك لاعب في مباراة منتهية.");

        var playerA = from.Players.FirstOrDefault(p => p.Side == request.FromSide);
        var playerB = to.Players.FirstOrDefault(p => p.Side == request.ToSide);

        // One side may be empty. The player from the other side then simply moves into the empty
        // slot, so a single player can be relocated. Only two empty slots are rejected.
        if (playerA == null && playerB == null)
            return ApiResponse<IEnumerable<MatchDto>>.Fail("لا يوجد لاعب للتحريك.");

        // Side, the MatchId foreign key and the loaded collections are all updated, so the tracked
        // graph and the saved rows agree. Example: from side 1 of match A to side 2 of match B
        // puts A's player on B side 2 and B's player on A side 1.
        if (playerA != null) playerA.Side = request.ToSide;
        if (playerB != null) playerB.Side = request.FromSide;

        if (playerA != null) playerA.MatchId = to.Id;
        if (playerB != null) playerB.MatchId = from.Id;

        if (playerA != null) { from.Players.Remove(playerA); to.Players.Add(playerA); }
        if (playerB != null) { to.Players.Remove(playerB); from.Players.Add(playerB); }

        await _db.SaveChangesAsync();

        // When a knockout pair is swapped (e.g., a placeholder moved to second slot and a qualifier
        // moved to first slot), the pair may now satisfy a structural-empty condition that was
        // previously broken. Auto-complete it so the NEXT round renders correctly without the
        // organizer having to do anything.
        if (from.DrawStage == "knockout" || to.DrawStage == "knockout")
            await CompleteKnockoutByesAsync(from.TournamentId, from.EventId);

        return await ListDrawAsync(from.TournamentId, from.EventId);
    }


    public async Task<ApiResponse<IEnumerable<MatchDto>>> PlaceDrawSlotAsync(
        PlaceDrawSlotRequest request,
        string userId,
        string userRole
    )
    {
        var match = await _db
            .Matches.Include(m => m.Players)
            .FirstOrDefaultAsync(m => m.Id == request.MatchId);

        if (match == null)
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Match not found.");

        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, match.TournamentId, userId, userRole))
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Access denied.");

        // Side is checked after access and status, so any side value other than 1 or 2 fails
        // before the slot is touched.
        if (match.Status == MatchStatus.Completed)
            return ApiResponse<IEnumerable<MatchDto>>.Fail("لا يمكن تعديل مباراة منتهية — امسح النتيجة أولاً.");

        if (request.Side is not (1 or 2))
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Side must be 1 or 2.");

        var side = request.Side;

        // Whatever occupies the slot is always removed first. So Clear, IsBye, or a null or empty
        // profile id leaves the slot empty, and a real profile id takes its place.
        var existing = match.Players.FirstOrDefault(p => p.Side == side);

        if (existing != null)
            _db.MatchPlayers.Remove(existing);

        // If a check inside this block fails, the method returns before SaveChangesAsync, and this
        // call does not save the removal above.
        if (!request.Clear && !request.IsBye && request.PlayerProfileId is { } pid && pid != Guid.Empty)
        {
            var playerExists = await _db.PlayerProfiles.AnyAsync(p => p.Id == pid);
            if (!playerExists)
                return ApiResponse<IEnumerable<MatchDto>>.Fail("اللاعب غير موجود.");

            // Only the opposite side is compared, so placing the same player again on the same
            // side is allowed and replaces their old row.
            if (match.Players.Any(p => p.PlayerProfileId == pid && p.Side != side)) return ApiResponse<IEnumerable<MatchDto>>.Fail("اللاعب موجود بالفعل في الجانب الآخر من المباراة.");

            // Remove the player from the other first-round matches so no ghost seed remains.
            if (match.DrawStage == "knockout" && match.BracketRound <= 1)
            {
                var otherFirstRound = await _db
                    .Matches.AsNoTracking()
                    .Where(m =>
                        m.TournamentId == match.TournamentId
                        && m.EventId == match.EventId
                        && m.DrawStage == "knockout"
                        && m.BracketRound == 1
                        && m.Id != match.Id)
                    .Select(m => m.Id)
                    .ToListAsync();
                var mp = await _db
                    .MatchPlayers.Where(p => otherFirstRound.Contains(p.MatchId) && p.PlayerProfileId == pid)
                    .ToListAsync();
                if (mp.Count > 0)
                    _db.MatchPlayers.RemoveRange(mp);
            }

            match.Players.Add(new MatchPlayer
            {
                Id = Guid.NewGuid(),
                MatchId = match.Id,
                PlayerProfileId = pid,
                Side = side,
                Seed = request.Seed,
                Availability = "Active"
            });
        }

        await _db.SaveChangesAsync();

        // Subscriptions are ensured only after the save and only for a newly placed player.
        // Cleared slots and byes do not touch subscriptions.
        if (!request.Clear && !request.IsBye && request.PlayerProfileId is { } placedId && placedId != Guid.Empty)
            await EnsureDrawSubscriptionsAsync(match.TournamentId, match.EventId, new List<Guid> { placedId });

        // Removing or adding a player may have broken or fixed a structural-empty condition.
        // Keep the bracket in sync with the actual registration state automatically.
        if (match.DrawStage == "knockout")
            await CompleteKnockoutByesAsync(match.TournamentId, match.EventId);

        return await ListDrawAsync(match.TournamentId, match.EventId);
    }

    /// <summary>
    /// Replaces a wrong registered player with the correct profile across the competition's matches.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<MatchDto>>> ReplacePlayerInTournamentAsync(
        Guid tournamentId,
        ReplacePlayerInTournamentRequest request,
        string userId,
        string userRole
    )
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Access denied.");

        // Empty ids and identical ids are rejected before any database lookup. Both profiles must
        // then exist.
        if (request.FromPlayerProfileId == Guid.Empty || request.ToPlayerProfileId == Guid.Empty)
            return ApiResponse<IEnumerable<MatchDto>>.Fail("اختَر اللاعب الغلط واللاعب الصحيح.");

        if (request.FromPlayerProfileId == request.ToPlayerProfileId)
            return ApiResponse<IEnumerable<MatchDto>>.Fail("نفس اللاعب — مفيش حاجة تتبدل.");

        var fromExists = await _db.PlayerProfiles.AnyAsync(p => p.Id == request.FromPlayerProfileId);
        var toExists = await _db.PlayerProfiles.AnyAsync(p => p.Id == request.ToPlayerProfileId);
        if (!fromExists || !toExists)
            return ApiResponse<IEnumerable<MatchDto>>.Fail("واحد من اللاعبين غير موجود.");

        // Without an EventId the scope is every match of the tournament. With one, it is only that
        // event's matches.
        var matchesQuery = _db.Matches.Where(m => m.TournamentId == tournamentId);
        if (request.EventId is { } eid)
            matchesQuery = matchesQuery.Where(m => m.EventId == eid);

        var matchIds = await matchesQuery.Select(m => m.Id).ToListAsync();
        if (matchIds.Count == 0)
            return ApiResponse<IEnumerable<MatchDto>>.Fail("مفيش مباريات في البطولة/المسابقة دي.");

        var sourceSlots = await _db
            .MatchPlayers.Where(mp => matchIds.Contains(mp.MatchId) && mp.PlayerProfileId == request.FromPlayerProfileId)
            .ToListAsync();

        // If the wrong player holds no match slot, only a subscription where they are the partner
        // profile allows the call to go on. That path replaces the subscription player and returns
        // the draw with its own message.
        if (sourceSlots.Count == 0)
        {
            var subInCompetition = await _db.TournamentSubscriptions.AnyAsync(s =>
                s.TournamentId == tournamentId && s.PartnerPlayerProfileId == request.FromPlayerProfileId);
            if (!subInCompetition)
                return ApiResponse<IEnumerable<MatchDto>>.Fail("اللاعب غير موجود في مباريات هذه المسابقة.");

            await ReplaceSubscriptionPlayerAsync(tournamentId, request.EventId, request.FromPlayerProfileId, request.ToPlayerProfileId);
            await _db.SaveChangesAsync();
            var noSlots = await ListDrawAsync(tournamentId, request.EventId);
            if (!noSlots.Success)
                return noSlots;

            return ApiResponse<IEnumerable<MatchDto>>.Ok(
                noSlots.Data,
                "تم استبدال اللاعب في الفريق، ويظهر الاسم الجديد في المجموعات والنوك أوت والمشتركين.");
        }

        // These are the in-scope matches where the correct player already plays.
        var toIdsInScope = (await _db
            .MatchPlayers.Where(mp => matchIds.Contains(mp.MatchId) && mp.PlayerProfileId == request.ToPlayerProfileId)
            .Select(mp => mp.MatchId)
            .ToListAsync())
            .ToHashSet();

        var replaced = 0;
        var skippedSameMatch = 0;
        // In a match that already holds the correct player, the wrong player's slot is deleted
        // instead of renamed, so one profile never fills two slots of a match. Example: wrong
        // player in 3 matches, correct player already in 1 of them, gives replaced 2 and skipped
        // 1.
        foreach (var slot in sourceSlots)
        {
            if (toIdsInScope.Contains(slot.MatchId))
            {
                _db.MatchPlayers.Remove(slot);
                skippedSameMatch++;
            }
            else
            {
                slot.PlayerProfileId = request.ToPlayerProfileId;
                replaced++;
            }
        }

        // Recorded winners are moved to the correct profile too, so completed results stay tied to
        // the player who now holds the slot.
        var resultsWithWinner = await _db
            .MatchResults.Where(r => matchIds.Contains(r.MatchId) && r.WinnerPlayerProfileId == request.FromPlayerProfileId)
            .ToListAsync();
        foreach (var r in resultsWithWinner)
            r.WinnerPlayerProfileId = request.ToPlayerProfileId;

        // Slot, result and subscription changes are saved together in one SaveChangesAsync.
        await ReplaceSubscriptionPlayerAsync(tournamentId, request.EventId, request.FromPlayerProfileId, request.ToPlayerProfileId);
        await _db.SaveChangesAsync();

        var refreshed = await ListDrawAsync(tournamentId, request.EventId);
        if (!refreshed.Success)
            return refreshed;

        // The counts from the loop go into the success message, and the skipped count appears only
        // when it is above zero.
        var msg = skippedSameMatch > 0
            ? $"تم استبدال اللاعب في {replaced} مباراة (وتجاهل {skippedSameMatch} لأن الصح كان موجود في نفس المباراة)."
            : $"تم استبدال اللاعب في {replaced} مباراة.";

        return ApiResponse<IEnumerable<MatchDto>>.Ok(refreshed.Data, msg);
    }

    public async Task<ApiResponse<MatchDto>> SetPlayerAvailabilityAsync(
        Guid matchId,
        SetAvailabilityRequest request,
        string userId,
        string userRole)
    {
        // A missing value defaults to NoShow. Surrounding spaces are trimmed, but the check is
        // case-sensitive: " Withdrew " passes and "noshow" is rejected.
        var availability = (request.Availability ?? nameof(PlayerAvailability.NoShow)).Trim();
        if (availability is not (nameof(PlayerAvailability.Active) or nameof(PlayerAvailability.NoShow) or nameof(PlayerAvailability.Withdrew)))
            return ApiResponse<MatchDto>.Fail("Availability must be Active, NoShow, or Withdrew.");

        var match = await _db
            .Matches.Include(m => m.Players)
            .Include(m => m.Result)
            .FirstOrDefaultAsync(m => m.Id == matchId);

        if (match == null)
            return ApiResponse<MatchDto>.Fail("Match not found.");

        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, match.TournamentId, userId, userRole))
            return ApiResponse<MatchDto>.Fail("Access denied.");

        // The player is found by profile id, not by side. A profile that is not in the match is
        // rejected.
        var player = match.Players.FirstOrDefault(p => p.PlayerProfileId == request.PlayerProfileId);

        if (player == null)
            return ApiResponse<MatchDto>.Fail("Player is not in this match.");

        player.Availability = availability;

        // If the player walked out, auto-complete the match as a W/O (or ret.) for the surviving player.
        if (availability is nameof(PlayerAvailability.NoShow) or nameof(PlayerAvailability.Withdrew) && match.Status != MatchStatus.Completed)
        {
            // The winner is the first other player still marked Active. NoShow records "W/O" and
            // Withdrew records "ret.". With no active opponent the match is cancelled instead.
            var opponent = match.Players.FirstOrDefault(p => p.PlayerProfileId != request.PlayerProfileId && p.Availability == nameof(PlayerAvailability.Active));
            if (opponent != null)
                await CompleteWalkoverAsync(match, opponent.PlayerProfileId, availability == nameof(PlayerAvailability.NoShow) ? "W/O" : "ret.");
            else
                match.Status = MatchStatus.Cancelled;
        }

        await _db.SaveChangesAsync();

        // The match is reloaded with its full details after saving, and a player-name map is
        // built, so the returned DTO shows the saved state with names filled in.
        var updated = await _db.Matches.IncludeDetails().FirstAsync(m => m.Id == matchId);
        var names = await BuildPlayerNameMapAsync([updated]);
        return ApiResponse<MatchDto>.Ok(updated.ToDto(names), "تم تحديث حالة اللاعب.");
    }
}
