/*
 * Assigns start times and courts to knockout matches from an order-of-play grid, then stores the
 * grid on the event. Cells that hold a match are walked court by court and row by row. A per-court
 * dictionary records when each court becomes free, so a match starts at a fixed time, at the later
 * of a floor time and the court's free time, or right after the previous match on that court.
 * Computed times are written back into the cells before the grid is serialized and every change is
 * saved in one call.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    public async Task<(bool ok, string message)> PlaceKnockoutOrderOfPlayOnCourtsAsync(
        Guid tournamentId,
        Guid eventId,
        KnockoutOrderOfPlayDto dto)
    {
        var tournament = await _db.Tournaments.AsNoTracking().FirstAsync(t => t.Id == tournamentId);
        DateTime day;
        // The day comes from the DTO date if it parses, else the tournament end date, else its
        // start date; only the date part is kept.
        if (!string.IsNullOrWhiteSpace(dto.KnockoutDate) && DateTime.TryParse(dto.KnockoutDate, out day))
            day = day.Date;
        else if (tournament.EndDate != default)
            day = tournament.EndDate.Date;
        else
            day = tournament.StartDate.Date;

        var courts = await _db.Courts.AsNoTracking().ToListAsync();
        // The court-then-row order is needed because courtNext is filled in this order, so each
        // cell sees when the earlier row on its court ended.
        var cells = dto.Cells
            .Where(c => c.MatchId is not null)
            .OrderBy(c => c.Court)
            .ThenBy(c => c.Row)
            .ToList();
        var ids = cells.Select(c => c.MatchId!.Value).Distinct().ToList();
        // Matches from another tournament or event are not loaded, so their cells are skipped at
        // the null check below; matches with no event are included.
        var list = await _db.Matches
            .Where(m => ids.Contains(m.Id)
                && m.TournamentId == tournamentId
                && (m.EventId == eventId || m.EventId == null))
            .ToListAsync();

        var courtNext = new Dictionary<int, DateTime>();
        var fallbackStartTime = new TimeSpan(9, 0, 0);
        var defaultDuration = dto.DefaultDurationMinutes > 0 ? dto.DefaultDurationMinutes : 60;
        var placed = 0;

        foreach (var cell in cells)
        {
            var m = list.FirstOrDefault(m => m.Id == cell.MatchId!.Value);
            if (m is null) continue;

            var when = (cell.When ?? string.Empty).Trim().ToLowerInvariant();
            var duration = cell.DurationMinutes > 0 ? cell.DurationMinutes : defaultDuration;
            var delay = Math.Max(0, cell.DelayMinutes);

            DateTime start;
            // Example: "notbefore" 10:00 on a court free at 10:30 starts at 10:30, and a first
            // cell with no parseable time starts at 09:00. A "start" or "notbefore" cell whose
            // time does not parse falls through to the later branches.
            if (when == "start" && TimeSpan.TryParse(cell.Time, out var fixedStart))
                start = DateTime.SpecifyKind(day.Add(fixedStart), DateTimeKind.Unspecified);
            else if (when == "notbefore" && TimeSpan.TryParse(cell.Time, out var minStart))
            {
                var floorStart = DateTime.SpecifyKind(day.Add(minStart), DateTimeKind.Unspecified);
                start = courtNext.TryGetValue(cell.Court, out var courtReady)
                    && courtReady > floorStart
                    ? courtReady : floorStart;
            }
            else if (courtNext.TryGetValue(cell.Court, out var dayStart))
                start = dayStart;
            else if (TimeSpan.TryParse(cell.Time, out var whenStart))
                start = DateTime.SpecifyKind(day.Add(whenStart), DateTimeKind.Unspecified);
            else
                start = DateTime.SpecifyKind(day.Add(fallbackStartTime), DateTimeKind.Unspecified);

            // The delay is added after the start is chosen, so through courtNext it also pushes
            // back every later match on the same court.
            if (delay > 0)
                start = start.Add(TimeSpan.FromMinutes(delay));

            var end = start.Add(TimeSpan.FromMinutes(duration));
            m.ScheduledAt = start;
            courtNext[cell.Court] = end;
            cell.EndTime = end.ToString("HH:mm");
            // Computed times go back into the cell as HH:mm so the saved grid shows them. A time
            // the user typed on a cell that is not "followed" is kept.
            if (when == "followed" || string.IsNullOrWhiteSpace(cell.Time))
                cell.Time = start.ToString("HH:mm");
            if (cell.DurationMinutes <= 0)
                cell.DurationMinutes = duration;

            // If no Court row has this number, the match keeps its current CourtId.
            var courtId = courts.FirstOrDefault(c => c.Number == cell.Court)?.Id;
            if (courtId != null)
                m.CourtId = courtId;
            if (m.Status == MatchStatus.Scheduled)
                m.Status = MatchStatus.Scheduled;
            placed++;
        }

        // If the event is not found, the grid is not stored, but the match times are still saved.
        var ev = await _db.TournamentEvents.FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
        if (ev is not null)
            ev.OrderOfPlayJson = KnockoutOrderOfPlayDefaults.Serialize(dto);
        await _db.SaveChangesAsync();
        return (true, $"تم وضع {placed} مباراة على الملاعب (بداية/نهاية مع ترحيل التأخير).");
    }
}
