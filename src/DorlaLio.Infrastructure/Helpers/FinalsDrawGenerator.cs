using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>
/// Builds the tournament's finals among the chosen players, the final on the last day: round robin when the
/// tournament's elimination format says so, otherwise a knockout where the top seeds get the byes.
/// </summary>
internal static class FinalsDrawGenerator
{
    public static Task<(List<Match> Matches, string? Warning)> BuildForTournamentAsync(
        AppDbContext db, Tournament t, string type, List<DrawPlayerRequest> players, int? shuffleSeed)
    {
        var roundRobin = BracketGenerator.IsRoundRobin(t.EliminationFormat);
        var seats = BracketGenerator.Seat(BracketGenerator.ToEntrants(players), roundRobin, shuffleSeed, null);
        // When EndDate is unset, the final falls on StartDate, or on today (UTC) when both are
        // unset.
        var day = t.EndDate != default ? t.EndDate : t.StartDate == default ? DateTime.UtcNow : t.StartDate;
        // A knockout takes log2 of the seat count rounds, e.g. 8 seats gives 3. A round robin
        // counts as a single day.
        var rounds = roundRobin ? 1 : (int)Math.Log2(seats.Count);
        // The first round moves back by rounds - 1 days so the last round lands on day: 3 rounds
        // start two days before it.
        return BracketGenerator.BuildMatchesAsync(db, t.Id, null, seats, roundRobin, true, 0, null, day.AddDays(1 - rounds));
    }
}
