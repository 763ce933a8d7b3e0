/*
 * Sets the time and court of a tournament event's knockout matches from the event's stored
 * order-of-play template. When the event has no stored template, one is inferred from the number
 * of distinct group codes among its non-cancelled group matches, then saved to the event. Unless
 * forced, nothing is scheduled when the template is not marked for auto-apply. A template whose
 * cells reference match ids is handed to ApplyManualOrderSheetAsync. Otherwise the full knockout
 * tree is ensured, and each slot's round and index select a match that receives the slot's time on
 * the knockout date and the court with the slot's number.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    public async Task<(bool Ok, string? Error)> CreateManualOrderSheetMatchesAsync(
        Guid tournamentId,
        Guid? eventId,
        bool force)
    {
        if (eventId == null)
            return (false, "اختَر مسابقة.");

        var evt = await _db.TournamentEvents.FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
        if (evt == null)
            return (false, "المسابقة غير موجودة.");

        // A null result means no usable template is stored, so one is inferred and persisted
        // below.
        var order = KnockoutOrderOfPlayDefaults.Deserialize(evt.OrderOfPlayJson);
        if (order == null)
        {
            var grpCount = await _db.Matches.AsNoTracking()
                .Where(m => m.TournamentId == tournamentId && m.EventId == eventId && m.DrawStage == "group" && m.Status != MatchStatus.Cancelled)
                .Select(m => m.GroupCode)
                .Distinct()
                .CountAsync();
            order = KnockoutOrderOfPlayDefaults.InferFromGroupCount(grpCount);
            if (order.Slots.Count == 0)
                return (false, "مفيش قالب مواعيد لهذه المسابقة. اختَر قالب من الأدمن أو أدخل المواعيد.");

            // The inferred template is saved at once, so later calls reuse it even if this call
            // returns early at the auto-apply check.
            evt.OrderOfPlayJson = KnockoutOrderOfPlayDefaults.Serialize(order);
            await _db.SaveChangesAsync();
        }

        // Returns success with no message and no schedule changes.
        if (!force && !order.AutoApplyOnBuild)
            return (true, null);

        // Cells tied to specific matches take precedence over the round and slot template below.
        if (order.Cells is { Count: > 0 } && order.Cells.Any(c => c.MatchId != null))
            return await ApplyManualOrderSheetAsync(tournamentId, eventId.Value, order);

        if (order.Slots.Count == 0)
            return (false, "قالب المواعيد فاضي.");

        var tournament = await _db.Tournaments.AsNoTracking().FirstAsync(t => t.Id == tournamentId);
        DateTime knockoutDate;
        // Knockout date priority is the template's parsed KnockoutDate, then the tournament end
        // date, then the day after the start date.
        if (!string.IsNullOrWhiteSpace(order.KnockoutDate) &&
            DateTime.TryParse(order.KnockoutDate, out var parsed))
            knockoutDate = parsed.Date;
        else if (tournament.EndDate != default)
            knockoutDate = tournament.EndDate.Date;
        else
            knockoutDate = tournament.StartDate.Date.AddDays(1);

        // Runs before the knockout query so every slot can find its bracket match.
        await EnsureFullKnockoutTreeAsync(tournamentId, eventId, knockoutDate);

        var courts = await _db.Courts.AsNoTracking().ToListAsync();
        // Returns null for an unknown court number, and the match then keeps its current court.
        Guid? CourtNumberToId(int number) =>
            courts.FirstOrDefault(c => c.Number == number)?.Id;

        var knockoutMatches = await _db.Matches
            .Where(m => m.TournamentId == tournamentId && m.EventId == eventId && m.DrawStage == "knockout")
            .ToListAsync();

        var applied = 0;
        foreach (var slot in order.Slots)
        {
            var match = knockoutMatches.FirstOrDefault(m =>
                m.BracketRound == slot.BracketRound && m.SlotIndex == slot.SlotIndex);
            // Slots with no matching round and index, or with an unparseable time, are skipped and
            // not counted; for example, "14:30" parses to 14 h 30 min.
            if (match == null || !TimeSpan.TryParse(slot.Time, out var time))
                continue;

            match.ScheduledAt = DateTime.SpecifyKind(knockoutDate.Add(time), DateTimeKind.Unspecified);
            var courtId = CourtNumberToId(slot.CourtNumber);
            if (courtId != null)
                match.CourtId = courtId;
            applied++;
        }

        // Saves all slot changes in one call, and the message reports how many slots were applied.
        await _db.SaveChangesAsync();
        return (true, $"تم تطبيق المواعيد على {applied} مباراة.");
    }
}
