/*
 * Moves knockout winners into their next-round matches for one tournament and event. It loads the
 * whole knockout bracket once, then walks matches that have a recorded winner in round and slot
 * order, handing each winner to AdvanceWinnerAsync. Pending removals and additions are saved
 * together at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    public async Task AdvanceKnockoutWinnersAsync(Guid tournamentId, Guid? eventId)
    {
        var matches = await _db.Matches
            .Include(m => m.Players)
            .Include(m => m.Result)
            .Where(m => m.TournamentId == tournamentId && m.DrawStage == "knockout" &&
                         (eventId == null ? m.EventId == null : m.EventId == eventId))
            .ToListAsync();

        // Nothing is saved when the bracket is empty.
        if (matches.Count == 0) return;

        foreach (var match in matches.Where(m => m.Result != null && m.Result.WinnerPlayerProfileId != null)
                                       .OrderBy(m => m.BracketRound).ThenBy(m => m.SlotIndex))
        {
            var winnerId = match.Result!.WinnerPlayerProfileId!.Value;
            var nextRound = match.BracketRound + 1;

            var nextMatch = matches.FirstOrDefault(m =>
                m.BracketRound == nextRound && (match.NextMatchId != null ? m.Id == match.NextMatchId : m.SlotIndex == match.SlotIndex / 2));

            if (nextMatch != null)
            {
                foreach (var later in matches.Where(m => m.BracketRound > nextRound))
                {
                    // This check does not depend on later: if no next-round match holds the winner
                    // yet, the winner's entries are removed from every round beyond it.
                    if (!matches.Any(m => m.BracketRound == nextRound &&
                                          m.Players.Any(p => p.PlayerProfileId == winnerId)))
                    {
                        var stale = later.Players.FirstOrDefault(p => p.PlayerProfileId == winnerId);
                        if (stale != null) _db.MatchPlayers.Remove(stale);
                    }
                }

                // Skipping keeps a finished next match unchanged and stops the same winner being
                // added twice.
                if (nextMatch.Status == MatchStatus.Completed ||
                    nextMatch.Players.Any(p => p.PlayerProfileId == winnerId))
                    continue;

                // Even slots take side 1 and odd slots side 2; slot 3 gives 3 % 2 + 1 = 2.
                var nextSide = match.NextSide ?? (match.SlotIndex % 2) + 1;
                // A detached copy carries the resolved NextMatchId and NextSide, so the tracked
                // match's own fields are not changed here.
                var matchWithNext = new Match
                {
                    Id = match.Id, TournamentId = match.TournamentId, EventId = match.EventId,
                    DrawStage = match.DrawStage, BracketRound = match.BracketRound,
                    SlotIndex = match.SlotIndex, Round = match.Round,
                    NextMatchId = nextMatch.Id, NextSide = nextSide,
                    ScheduledAt = match.ScheduledAt, Status = match.Status
                };
                await AdvanceWinnerAsync(matchWithNext, winnerId);
            }
        }

        await _db.SaveChangesAsync();
        // Clearing drops all tracked entities, so later queries on this context read fresh rows.
        _db.ChangeTracker.Clear();
    }
}
