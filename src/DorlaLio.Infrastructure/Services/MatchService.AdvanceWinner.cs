/*
 * Moves a match winner into the following knockout match, creating that match when needed. The
 * stored NextMatchId link is tried first and dropped if it points to the wrong round, or to a
 * final from a round other than the semifinal. Without a usable link, a knockout match falls back
 * to a lookup by next round and halved slot, then to creating the match. The winner is then placed
 * on the computed side, either by updating the existing player row through an attached stub or by
 * adding a new row. Nothing is saved here; all changes are only staged on _db.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Infrastructure.Services
{
    public partial class MatchService : IMatchService
    {
        private async Task AdvanceWinnerAsync(Match match, Guid winnerId)
        {
            // A terminal knockout match feeds no later match, so its link is cleared and no player
            // is placed.
            if (match.DrawStage == "knockout" && IsTerminalKnockoutMatch(match))
            {
                match.NextMatchId = null;
                match.NextSide = null;
                return;
            }

            // Pairs of slots feed one slot: slot 4 gives side 4%2+1 = 1 and slot 5 gives side 2,
            // and both go to next slot 2 (4/2 and 5/2). A null BracketRound counts as round 1.
            var side = match.NextSide ?? (match.SlotIndex % 2 + 1);
            var nextMatchId = match.NextMatchId;
            var nextRound = (match.BracketRound ?? 1) + 1;
            var nextSlot = match.SlotIndex / 2;

            if (match.DrawStage == "knockout" && nextMatchId.HasValue)
            {
                var linkedId = nextMatchId.Value;
                var linked = await _db.Matches
                    .AsNoTracking()
                    .Where(m => m.Id == linkedId)
                    .Select(m => new { m.BracketRound, m.Round })
                    .FirstOrDefaultAsync();

                var currentRoundSize = await _db.Matches
                    .CountAsync(m =>
                        m.TournamentId == match.TournamentId &&
                        m.EventId == match.EventId &&
                        m.DrawStage == "knockout" &&
                        m.BracketRound == match.BracketRound);
                // A round holding exactly two matches is treated as the semifinal round.
                var isSemifinalRound = currentRoundSize == 2;

                // The link is discarded when its match is gone or not one round later. It is also
                // discarded when it names a final but this round is not the semifinal.
                if (linked == null || linked.BracketRound != nextRound ||
                    (IsFinalRoundName(linked.Round) && !isSemifinalRound))
                {
                    nextMatchId = null;
                }
            }

            // Only knockout matches rebuild a missing link. Other stages use NextMatchId exactly
            // as stored.
            if (!nextMatchId.HasValue && match.DrawStage == "knockout")
            {
                var existingNext = await _db.Matches
                    .AsNoTracking()
                    .FirstOrDefaultAsync(m =>
                        m.TournamentId == match.TournamentId &&
                        m.EventId == match.EventId &&
                        m.DrawStage == "knockout" &&
                        m.BracketRound == nextRound &&
                        m.SlotIndex == nextSlot);

                if (existingNext != null)
                {
                    nextMatchId = existingNext.Id;
                }
                else
                {
                    var roundMatchCount = await _db.Matches
                        .CountAsync(m =>
                            m.TournamentId == match.TournamentId &&
                            m.EventId == match.EventId &&
                            m.DrawStage == "knockout" &&
                            m.BracketRound == match.BracketRound);
                    // For example, 4 matches give 8 players; the next round then has 4 players and
                    // is named by KnockoutRoundName(4). A round with a single match is the last
                    // one, so the method returns without creating a match or setting a link.
                    var playersInRound = Math.Max(roundMatchCount, 1) * 2;

                    if (playersInRound <= 2)
                        return;

                    var playersInNextRound = Math.Max(playersInRound / 2, 2);
                    var nextMatch = NewMatch(
                        match.TournamentId,
                        match.EventId,
                        "knockout",
                        null,
                        nextRound,
                        nextSlot,
                        match.ScheduledAt.AddDays(1),
                        KnockoutRoundName(playersInNextRound),
                        null,
                        null);

                    _db.Matches.Add(nextMatch);
                    nextMatchId = nextMatch.Id;
                }

                match.NextMatchId = nextMatchId;
                match.NextSide = side;
            }

            if (nextMatchId.HasValue)
            {
                var nid = nextMatchId.Value;
                // The local tracker is checked first so that a match just added above, which is
                // not yet in the database, is still found.
                var nextStatus = _db.Matches.Local.Where(m => m.Id == nid).Select(m => (MatchStatus?)m.Status).FirstOrDefault()
                    ?? await _db.Matches
                    .AsNoTracking()
                    .Where(m => m.Id == nid)
                    .Select(m => (MatchStatus?)m.Status)
                    .FirstOrDefaultAsync();

                // A missing or already completed next match is left untouched.
                if (nextStatus.HasValue && nextStatus != MatchStatus.Completed)
                {
                    // Tracked player entries for this match are detached so that attaching a stub
                    // with the same Id cannot collide with an instance already being tracked.
                    foreach (var e in _db.ChangeTracker.Entries<MatchPlayer>().Where(entry => entry.Entity.MatchId == nid).ToList())
                        e.State = EntityState.Detached;

                    var existingPlayer = await _db.MatchPlayers
                        .AsNoTracking()
                        .Where(p => p.MatchId == nid && p.Side == side)
                        .Select(p => (Guid?)p.Id)
                        .FirstOrDefaultAsync();

                    if (existingPlayer.HasValue)
                    {
                        // The stub stands in for the stored row without loading it. Only
                        // PlayerProfileId and Availability are marked modified, so the update
                        // writes just those two columns.
                        var stub = new MatchPlayer
                        {
                            Id = existingPlayer.Value,
                            MatchId = nid,
                            PlayerProfileId = winnerId,
                            Side = side,
                            Availability = "Active"
                        };
                        _db.MatchPlayers.Attach(stub);
                        _db.Entry(stub).Property(p => p.PlayerProfileId).IsModified = true;
                        _db.Entry(stub).Property(p => p.Availability).IsModified = true;
                    }
                    else
                    {
                        // When no player holds this side yet, a new row is added for the winner.
                        _db.MatchPlayers.Add(new MatchPlayer
                        {
                            Id = Guid.NewGuid(),
                            MatchId = nid,
                            PlayerProfileId = winnerId,
                            Side = side,
                            Availability = "Active"
                        });
                    }
                }
            }
        }
    }
}
