/*
 * Keeps an event's knockout bracket in step with its group stage. It reads the event's stored
 * order-of-play JSON. If that JSON has no pairing and no knockout matches exist yet, it derives a
 * default pairing from the number of groups and saves it back. It then compares the existing
 * knockout matches with the bracket size, and either fills in the tree, repairs seats or rebuilds
 * the first round from groups. Any exception ends the method silently.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Infrastructure.Services;

/// <summary>
/// Servicio de lógica de negocio para la gestión del ciclo de vida de los encuentros (Matches).
/// </summary>
public partial class MatchService : IMatchService
{
    /// <summary>
    /// Asegura que el cuadro de eliminación directa (Knockout) de un evento exista y esté completo.
    /// Si el evento no tiene emparejamiento guardado, genera uno por defecto a partir del número de grupos.
    /// </summary>
    private async Task EnsurePlannedKnockoutVisibleAsync(Guid tournamentId, Guid? eventId)
    {
        // Without an event there is no order of play to read, so nothing is done.
        if (eventId is not { } eid)
            return;

        try
        {
            var ev = await _db.TournamentEvents.AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == eid && e.TournamentId == tournamentId);
            var order = KnockoutOrderOfPlayDefaults.Deserialize(ev?.OrderOfPlayJson);

            if (order?.Pairing is not { Count: > 0 })
            {
                // A missing pairing is only generated while no knockout match exists, so brackets
                // already drawn are never overwritten.
                var hasKnockout = await _db.Matches.AsNoTracking()
                    .AnyAsync(m => m.TournamentId == tournamentId && m.EventId == eid && m.DrawStage == "knockout");
                if (hasKnockout)
                    return;

                var groupCount = await _db.Matches.AsNoTracking()
                    .Where(m => m.TournamentId == tournamentId &&
                                m.EventId == eid &&
                                m.DrawStage == "group" &&
                                m.Status != MatchStatus.Cancelled)
                    .Select(m => m.GroupCode)
                    .Distinct()
                    .CountAsync();
                if (groupCount == 0)
                    return;

                // The event is loaded again with tracking because the first read used
                // AsNoTracking, and SaveChanges would otherwise not persist the new JSON.
                var trackedEvent = await _db.TournamentEvents
                    .FirstOrDefaultAsync(e => e.Id == eid && e.TournamentId == tournamentId);
                if (trackedEvent == null)
                    return;

                order ??= new KnockoutOrderOfPlayDto();
                order.Pairing = DefaultPairing(groupCount);
                // On this path the bracket size equals the pairing count, so the size check below
                // uses the generated pairing.
                order.BracketSize = order.Pairing.Count;
                if (string.IsNullOrWhiteSpace(order.Preset))
                    order.Preset = "custom";
                trackedEvent.OrderOfPlayJson = KnockoutOrderOfPlayDefaults.Serialize(order);
                await _db.SaveChangesAsync();
            }

            // Order is non-null here: either it held a pairing or it was created just above.
            var pairing = order!.Pairing;
            var bracketSize = order.BracketSize > 0 ? order.BracketSize : NextPowerOfTwo(pairing.Count);
            if (bracketSize < 2)
                return;
            // For example, a bracket size of 8 gives 4 first-round matches.
            var firstRoundCount = bracketSize / 2;

            var knockoutMatches = await _db.Matches.AsNoTracking()
                .Where(m => m.TournamentId == tournamentId && m.EventId == eid && m.DrawStage == "knockout")
                .Select(m => new { m.BracketRound, m.Status })
                .ToListAsync();

            // Once any knockout result is recorded, the bracket is only completed and repaired,
            // never rebuilt from groups.
            if (knockoutMatches.Any(m => m.Status == MatchStatus.Completed))
            {
                var tournament = await _db.Tournaments.AsNoTracking().FirstAsync(t => t.Id == tournamentId);
                // An unset start date falls back to the current UTC time, and later rounds are
                // scheduled one day after it.
                var start = tournament.StartDate == default ? DateTime.UtcNow : tournament.StartDate;
                await EnsureFullKnockoutTreeAsync(tournamentId, eventId, start.AddDays(1));
                await RepairSkippedKnockoutSeatsAsync(tournamentId, eventId);
                return;
            }

            // A first round whose match count differs from half the bracket is treated as stale
            // and rebuilt from the group results.
            if (knockoutMatches.Count(m => m.BracketRound == 1) != firstRoundCount)
            {
                await TryAutoBuildKnockoutFromGroupsAsync(tournamentId, eventId);
                return;
            }

            // A full single-elimination tree has one match fewer than twice the first round, so 4
            // first-round matches give 4+2+1 = 7.
            var expectedTotal = firstRoundCount * 2 - 1;
            if (knockoutMatches.Count < expectedTotal)
            {
                var tournament = await _db.Tournaments.AsNoTracking().FirstAsync(t => t.Id == tournamentId);
                var start = tournament.StartDate == default ? DateTime.UtcNow : tournament.StartDate;
                await EnsureFullKnockoutTreeAsync(tournamentId, eventId, start.AddDays(1));
            }
        }
        catch
        {
        }
    }
}
