/*
 * Places winners of completed knockout matches into their next match when that seat was never
 * filled or sits on the wrong side. It loads completed knockout matches that have a recorded
 * winner and a next match, ordered by round and then slot. For each next match that exists and is
 * not completed, it either moves the winner's existing seat to the expected side or hands a
 * rebuilt match to AdvanceWinnerAsync. The change tracker is cleared after each match.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    public async Task RepairSkippedKnockoutSeatsAsync(Guid tournamentId, Guid? eventId)
    {
        var completed = await _db.Matches
            .AsNoTracking()
            .Include(m => m.Result)
            .Where(m => m.TournamentId == tournamentId
                     && m.DrawStage == "knockout"
                     && (eventId == null ? m.EventId == null : m.EventId == eventId)
                     && m.Status == MatchStatus.Completed
                     && m.Result != null
                     && m.Result.WinnerPlayerProfileId != null
                     && m.NextMatchId != null)
            .OrderBy(m => m.BracketRound)
            .ThenBy(m => m.SlotIndex)
            .ToListAsync();

        foreach (var match in completed)
        {
            var winnerId = match.Result!.WinnerPlayerProfileId!.Value;
            // Without a stored NextSide, the side comes from slot parity: slot 4 gives side 1 and
            // slot 5 gives side 2.
            var side = match.NextSide ?? (match.SlotIndex % 2) + 1;
            var nextId = match.NextMatchId!.Value;

            var nextStatus = await _db.Matches.AsNoTracking().Where(m => m.Id == nextId).Select(m => (MatchStatus?)m.Status)
                .FirstOrDefaultAsync();
            // A missing or already completed next match is left untouched.
            if (nextStatus is null || nextStatus == MatchStatus.Completed) continue;

            var existing = await _db.MatchPlayers.FirstOrDefaultAsync(p => p.MatchId == nextId && p.PlayerProfileId == winnerId);
            if (existing is not null)
            {
                // The winner is moved only if no other player holds the target side. Otherwise the
                // current seat stays.
                if (existing.Side != side)
                {
                    var sideTaken = await _db.MatchPlayers.AsNoTracking()
                        .AnyAsync(p => p.MatchId == nextId && p.Side == side && p.PlayerProfileId != winnerId);
                    if (!sideTaken)
                    {
                        existing.Side = side;
                        await _db.SaveChangesAsync();
                    }
                }
                _db.ChangeTracker.Clear();
                continue;
            }

            // A fresh Match is built from the untracked row's fields and passed to
            // AdvanceWinnerAsync, which places the winner in the next match.
            var stub = new Match
            {
                Id = match.Id,
                TournamentId = match.TournamentId,
                EventId = match.EventId,
                DrawStage = match.DrawStage,
                BracketRound = match.BracketRound,
                SlotIndex = match.SlotIndex,
                Round = match.Round,
                NextMatchId = match.NextMatchId,
                NextSide = match.NextSide,
                ScheduledAt = match.ScheduledAt,
                Status = match.Status
            };
            await AdvanceWinnerAsync(stub, winnerId);
            await _db.SaveChangesAsync();
            _db.ChangeTracker.Clear();
        }
    }
}
