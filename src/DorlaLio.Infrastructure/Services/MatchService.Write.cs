/*
 * Handles the write side of match management: creating, editing, scoring, clearing and deleting
 * matches, with every operation first checked against organizer access to the tournament. Each
 * method that changes data saves through the shared _db context, then reloads the match with
 * IncludeDetails and builds a player-name map, so the returned MatchDto and any notices carry full
 * details. Recording a result also advances the winner, scores predictions and can extend or
 * repair the bracket. Clearing a result undoes the points and, where the next match is still
 * unplayed, the winner's advance.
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
    /// <summary>
    /// Checks access first, then checks the player list, then inserts the match together with its
    /// MatchPlayer rows in one save, and finally tells followers about the new match.
    /// </summary>
    public async Task<ApiResponse<MatchDto>> CreateMatchAsync(CreateMatchRequest request, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, request.TournamentId, userId, userRole))
            return ApiResponse<MatchDto>.Fail("Access denied.");

        // A request with fewer than two players is refused before any query for the player ids
        // runs.
        if (request.Players.Count < 2)
            return ApiResponse<MatchDto>.Fail("At least two players are required.");

        var playerIds = request.Players.Select(p => p.PlayerProfileId).ToList();
        // Counts matching profile rows, so duplicate ids in the request fail here: players [A, A,
        // B] give playerIds.Count 3 but a count of 2, so the request is rejected as "not found".
        var validCount = await _db.PlayerProfiles.CountAsync(p => playerIds.Contains(p.Id));
        if (validCount != playerIds.Count)
            return ApiResponse<MatchDto>.Fail("One or more players not found.");

        var match = new Match
        {
            Id = Guid.NewGuid(),
            TournamentId = request.TournamentId,
            CourtId = request.CourtId,
            Round = request.Round,
            ScheduledAt = request.ScheduledAt,
            Status = MatchStatus.Scheduled,
            CreatedAt = DateTime.UtcNow
        };

        foreach (var p in request.Players)
        {
            // Each seat reuses the new match's Id, so the match and its seats are saved together
            // by the single SaveChangesAsync below.
            match.Players.Add(new MatchPlayer
            {
                Id = Guid.NewGuid(),
                MatchId = match.Id,
                PlayerProfileId = p.PlayerProfileId,
                Seed = p.Seed,
                Side = p.Side
            });
        }

        _db.Matches.Add(match);
        await _db.SaveChangesAsync();

        // Reloads with IncludeDetails so the DTO and the follower text can read the tournament and
        // the players, which the in-memory entity built above lacks.
        var created = await _db.Matches.IncludeDetails().FirstAsync(m => m.Id == match.Id);
        var createdNames = await BuildPlayerNameMapAsync([created]);
        await NotifyFollowersAboutMatchAsync(created, createdNames, "مباراة جديدة");
        return ApiResponse<MatchDto>.Ok(created.ToDto(createdNames), "Match created.");
    }

    /// <summary>
    /// Overwrites court, round, schedule and status as given, with no check on which status changes
    /// are allowed.
    /// </summary>
    public async Task<ApiResponse<MatchDto>> UpdateMatchAsync(
        Guid id,
        UpdateMatchRequest request,
        string userId,
        string userRole)
    {
        var match = await _db.Matches
            .Include(m => m.Tournament).ThenInclude(t => t.OrganizerProfile)
            .FirstOrDefaultAsync(m => m.Id == id);

        if (match == null)
            return ApiResponse<MatchDto>.Fail("Match not found.");

        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, match.TournamentId, userId, userRole))
            return ApiResponse<MatchDto>.Fail("Access denied.");

        match.CourtId = request.CourtId;
        match.Round = request.Round;
        match.ScheduledAt = request.ScheduledAt;
        match.Status = request.Status;

        await _db.SaveChangesAsync();
        var updated = await _db.Matches.IncludeDetails().FirstAsync(m => m.Id == id);
        var updatedNames = await BuildPlayerNameMapAsync([updated]);
        // The live notifier always gets the change. Followers are told only when the new status is
        // InProgress or Scheduled, each with its own title, and any other status sends them
        // nothing.
        await NotifyIfAvailableAsync(updated, updatedNames);
        if (request.Status == MatchStatus.InProgress)
            await NotifyFollowersAboutMatchAsync(updated, updatedNames, "مباراة مباشرة");
        else if (request.Status == MatchStatus.Scheduled)
            await NotifyFollowersAboutMatchAsync(updated, updatedNames, "تحديث مباراة");
        return ApiResponse<MatchDto>.Ok(updated.ToDto(updatedNames), "Match updated.");
    }

    /// <summary>
    /// Writes or overwrites the single result of a match, marks it Completed and then runs the
    /// bracket and prediction steps in a fixed order before the final reload and notices.
    /// </summary>
    public async Task<ApiResponse<MatchDto>> RecordResultAsync(
        Guid id,
        RecordMatchResultRequest request,
        string userId,
        string userRole)
    {
        var match = await _db.Matches.IncludeDetails().FirstOrDefaultAsync(m => m.Id == id);

        if (match == null)
            return ApiResponse<MatchDto>.Fail("Match not found.");

        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, match.TournamentId, userId, userRole))
            return ApiResponse<MatchDto>.Fail("Access denied.");

        // The winner must already hold a seat in this match, so a result can't name an outsider.
        if (!match.Players.Any(p => p.PlayerProfileId == request.WinnerPlayerProfileId))
            return ApiResponse<MatchDto>.Fail("Winner must be a player in this match.");

        // A match that already has a result, for example one created by a live-score update, has
        // that row reused and overwritten rather than getting a second row.
        if (match.Result == null)
        {
            match.Result = new MatchResult { Id = Guid.NewGuid(), MatchId = match.Id };
            _db.MatchResults.Add(match.Result);
        }

        match.Result.WinnerPlayerProfileId = request.WinnerPlayerProfileId;
        match.Result.Score = request.Score;
        match.Result.SetsWonSide1 = request.SetsWonSide1;
        match.Result.SetsWonSide2 = request.SetsWonSide2;
        match.Result.CompletedAt = DateTime.UtcNow;
        match.Status = MatchStatus.Completed;

        // Automated bracket: move the winner into the next round's slot.
        await AdvanceWinnerAsync(match, request.WinnerPlayerProfileId);

        // Knockout stage: make sure the full tree exists and no seat was skipped.
        if (match.DrawStage == "knockout")
        {
            // Persists the result and the advance before the tree helpers run, because they
            // receive only tournament and event ids rather than this tracked match.
            await _db.SaveChangesAsync();
            // A ScheduledAt still at DateTime's default value gives no usable time, so the current
            // UTC time anchors the tree instead.
            var anchor = match.ScheduledAt == default ? DateTime.UtcNow : match.ScheduledAt;
            await EnsureFullKnockoutTreeAsync(match.TournamentId, match.EventId, anchor);
            await RepairSkippedKnockoutSeatsAsync(match.TournamentId, match.EventId);
        }

        // Prediction points are only set on tracked entities, and the SaveChangesAsync below
        // persists them along with any champion award.
        await AwardPredictionPointsAsync(match.Id, request.WinnerPlayerProfileId);
        await AwardTournamentChampionPredictionsIfFinalAsync(
            match,
            request.WinnerPlayerProfileId);
        await _db.SaveChangesAsync();

        // Group stage: try to fill the knockout slots from the group standings.
        if (match.DrawStage == "group")
            await TryAutoBuildKnockoutFromGroupsAsync(match.TournamentId, match.EventId);

        var updated = await _db.Matches.IncludeDetails().FirstAsync(m => m.Id == id);
        var updatedNames = await BuildPlayerNameMapAsync([updated]);
        await NotifyIfAvailableAsync(updated, updatedNames);
        await NotifyFollowersAboutResultAsync(updated, updatedNames, request.WinnerPlayerProfileId, request.Score);
        return ApiResponse<MatchDto>.Ok(updated.ToDto(updatedNames), "Result recorded.");
    }

    /// <summary>
    /// Reverses a recorded result: the result row is removed, prediction points are reset, every
    /// seat is made active again and the match returns to Scheduled.
    /// </summary>
    public async Task<ApiResponse<MatchDto>> ClearResultAsync(Guid id, string userId, string userRole)
    {
        var match = await _db.Matches.IncludeDetails().FirstOrDefaultAsync(m => m.Id == id);

        if (match == null)
            return ApiResponse<MatchDto>.Fail("Match not found.");

        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, match.TournamentId, userId, userRole))
            return ApiResponse<MatchDto>.Fail("Access denied.");

        // The winner of the result being cleared, if any, may have been advanced.
        var previousWinnerId = match.Result?.WinnerPlayerProfileId;
        if (match.Result != null)
        {
            _db.MatchResults.Remove(match.Result);
            match.Result = null;
            // Points go back to null rather than 0, so these predictions read as unscored instead
            // of wrong.
            foreach (var prediction in await _db.Predictions.Where(p => p.MatchId == id).ToListAsync())
                prediction.PointsEarned = null;
        }

        // Back to a fresh round: players who were marked out come back.
        foreach (var p in match.Players)
            p.Availability = "Active";

        match.Status = MatchStatus.Scheduled;

        if (previousWinnerId is { } winnerId)
        {
            if (match.NextMatchId is { } nextId)
            {
                // Without an explicit NextSide, the side comes from the slot's parity: SlotIndex 0
                // or 2 gives side 1, and SlotIndex 3 gives 3 % 2 + 1 = 2.
                var side = match.NextSide ?? match.SlotIndex % 2 + 1;
                // Only the seat that holds exactly this winner on that side is removed, so a
                // different player placed there by other means stays.
                var advanced = await _db.MatchPlayers.FirstOrDefaultAsync(p =>
                    p.MatchId == nextId && p.Side == side && p.PlayerProfileId == winnerId);
                if (advanced != null)
                {
                    var nextStatus = await _db.Matches.AsNoTracking()
                        .Where(m => m.Id == nextId)
                        .Select(m => (MatchStatus?)m.Status)
                        .FirstOrDefaultAsync();
                    // A next match already played is left untouched.
                    if (nextStatus != MatchStatus.Completed)
                        _db.MatchPlayers.Remove(advanced);
                }
            }
        }

        // A single save commits the removal, the reset points, the availability and the status
        // together.
        await _db.SaveChangesAsync();

        if (match.DrawStage == "group")
            await TryAutoBuildKnockoutFromGroupsAsync(match.TournamentId, match.EventId);

        var updated = await _db.Matches.IncludeDetails().FirstAsync(m => m.Id == id);
        var updatedNames = await BuildPlayerNameMapAsync([updated]);
        return ApiResponse<MatchDto>.Ok(updated.ToDto(updatedNames), "Result cleared.");
    }

    /// <summary>
    /// Stores the running score and the given status. If no result exists yet, one is created with
    /// only Score and CompletedAt set and no winner.
    /// </summary>
    public async Task<ApiResponse<MatchDto>> UpdateLiveScoreAsync(
        Guid id,
        LiveScoreUpdateRequest request,
        string userId,
        string userRole)
    {
        var match = await _db.Matches.IncludeDetails().FirstOrDefaultAsync(m => m.Id == id);

        if (match == null)
            return ApiResponse<MatchDto>.Fail("Match not found.");

        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, match.TournamentId, userId, userRole))
            return ApiResponse<MatchDto>.Fail("Access denied.");

        if (match.Result == null)
        {
            match.Result = new MatchResult
            {
                Id = Guid.NewGuid(),
                MatchId = match.Id,
                Score = request.Score,
                CompletedAt = DateTime.UtcNow
            };
            _db.MatchResults.Add(match.Result);
        }
        else
        {
            match.Result.Score = request.Score;
        }

        match.Status = request.Status;

        await _db.SaveChangesAsync();
        var updated = await _db.Matches.IncludeDetails().FirstAsync(m => m.Id == id);
        var updatedNames = await BuildPlayerNameMapAsync([updated]);
        await NotifyIfAvailableAsync(updated, updatedNames);
        // Followers hear only when the match goes InProgress, while the live notifier gets every
        // score update.
        if (request.Status == MatchStatus.InProgress)
            await NotifyFollowersAboutMatchAsync(updated, updatedNames, "مباراة مباشرة");
        return ApiResponse<MatchDto>.Ok(updated.ToDto(updatedNames), "Live score updated.");
    }

    public async Task<ApiResponse<bool>> DeleteMatchAsync(Guid id, string userId, string userRole)
    {
        var match = await _db.Matches
            .Include(m => m.Tournament).ThenInclude(t => t.OrganizerProfile)
            .FirstOrDefaultAsync(m => m.Id == id);

        if (match == null)
            return ApiResponse<bool>.Fail("Match not found.");

        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, match.TournamentId, userId, userRole))
            return ApiResponse<bool>.Fail("Access denied.");

        // Only the match row is removed here. What happens to its seats, result and predictions
        // depends on how the model is configured.
        _db.Matches.Remove(match);
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true, "Match deleted.");
    }

    /// <summary>
    /// Scores each prediction on the match: 10 when the predicted winner equals the actual winner,
    /// otherwise 0. Nothing is saved here, because the caller's SaveChangesAsync persists it.
    /// </summary>
    private async Task AwardPredictionPointsAsync(Guid matchId, Guid winnerPlayerProfileId)
    {
        var predictions = await _db.Predictions.Where(p => p.MatchId == matchId).ToListAsync();
        foreach (var prediction in predictions)
        {
            prediction.PointsEarned = prediction.PredictedWinnerPlayerProfileId == winnerPlayerProfileId
                ? 10
                : 0;
        }
    }

    /// <summary>
    /// Awards tournament champion prediction points when the completed match is the final.
    /// Only a round named exactly as a final qualifies.
    /// </summary>
    private async Task AwardTournamentChampionPredictionsIfFinalAsync(
        Match match,
        Guid winnerPlayerProfileId)
    {
        // Any match whose round isn't an exact final name returns here without calling the
        // prediction service.
        if (!IsExactFinalRound(match.Round))
            return;

        await _predictionService.AwardTournamentChampionPointsAsync(
            match.TournamentId,
            winnerPlayerProfileId);
    }

    /// <summary>
    /// Trims the round and compares it, ignoring case, with "Final" or one of three Arabic
    /// spellings. " final " matches, "Semi Final" doesn't, and null or blank gives false.
    /// </summary>
    internal static bool IsExactFinalRound(string round)
    {
        if (string.IsNullOrWhiteSpace(round))
            return false;

        var trimmed = round.Trim();
        return trimmed.Equals("Final", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("النهائي", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("نهائي البطولة", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("نهائي", StringComparison.OrdinalIgnoreCase);
    }

    private async Task NotifyIfAvailableAsync(
        Match match,
        IReadOnlyDictionary<Guid, string>? playerNames = null)
    {
        // The notifier is optional, so with none configured this is a no-op.
        if (_liveScoreNotifier != null)
            await _liveScoreNotifier.NotifyMatchUpdatedAsync(match.ToDto(playerNames));
    }

    private async Task NotifyFollowersAboutMatchAsync(
        Match match,
        IReadOnlyDictionary<Guid, string> names,
        string title)
    {
        // Distinct ids keep a player who is listed twice from being sent to the notifier twice. A
        // match with no players sends nothing.
        var playerIds = match.Players.Select(p => p.PlayerProfileId).Distinct().ToList();
        if (playerIds.Count == 0) return;

        var tournamentName = match.Tournament?.Name ?? "بطولة";

        await _followerNotify.NotifyPlayerFollowersAsync(
            playerIds,
            title,
            (playerId, playerName) =>
            {
                // The opponent is the first other player in seat order, whatever their side. When
                // there is none, the id is Guid.Empty and the fallback text is used, and a name
                // missing from the map falls back the same way.
                var opponentId = match.Players
                    .Select(p => p.PlayerProfileId)
                    .FirstOrDefault(id => id != playerId);
                var opponent = opponentId != Guid.Empty
                    ? names.GetValueOrDefault(opponentId) ?? "خصم"
                    : "خصم";
                // The wording follows the match's current status: an InProgress match gets the
                // live form, and any other status gets the scheduled form with the time formatted
                // as yyyy-MM-dd HH:mm.
                return match.Status == MatchStatus.InProgress
                    ? $"{playerName} بيلعب دلوقتي ضد {opponent} في {tournamentName}."
                    : $"مباراة جديدة لـ {playerName} ضد {opponent} في {tournamentName} — {match.ScheduledAt:yyyy-MM-dd HH:mm}.";
            },
            match.Id);
    }

    private async Task NotifyFollowersAboutResultAsync(
        Match match,
        IReadOnlyDictionary<Guid, string> names,
        Guid winnerId,
        string? score)
    {
        var playerIds = match.Players.Select(p => p.PlayerProfileId).Distinct().ToList();
        if (playerIds.Count == 0) return;

        var tournamentName = match.Tournament?.Name ?? "بطولة";
        // A blank score leaves the text with no score part, while "6-4" becomes " (6-4)" added
        // after the tournament name.
        var scoreText = string.IsNullOrWhiteSpace(score) ? "" : $" ({score})";

        await _followerNotify.NotifyPlayerFollowersAsync(
            playerIds,
            "نتيجة مباراة",
            (playerId, playerName) =>
            {
                var opponentId = match.Players
                    .Select(p => p.PlayerProfileId)
                    .FirstOrDefault(id => id != playerId);
                var opponent = opponentId != Guid.Empty
                    ? names.GetValueOrDefault(opponentId) ?? "خصم"
                    : "خصم";
                // A player whose id equals winnerId gets the win wording. Everyone else in the
                // match gets the loss wording.
                return playerId == winnerId
                    ? $"{playerName} فاز على {opponent} في {tournamentName}{scoreText}."
                    : $"{playerName} خسر أمام {opponent} في {tournamentName}{scoreText}.";
            },
            match.Id);
    }
}
