/*
 * Decides whether a full re-draw may first wipe a stage's matches, and does the wiping. An event's
 * finals and all its other stages are handled as separate sets; partial re-draws never reset.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>A full re-draw (all stages) starts the competition over while nothing has been played in it.</summary>
internal static class OrganizerDataReset
{
    public static async Task<bool> ShouldResetBeforeDrawAsync(AppDbContext db, Guid eventId, bool isFinals, bool scheduleAllStages)
    {
        if (!scheduleAllStages)
            return false;
        var matches = await StageMatches(db, eventId, isFinals).Include(m => m.Players).ToListAsync();
        // True only when matches exist and none is in progress or completed with two or more
        // players. A completed match with one player does not block the reset.
        return matches.Count > 0 && !matches.Any(m => m.Status == MatchStatus.InProgress
            || (m.Status == MatchStatus.Completed && m.Players.Count > 1));
    }

    public static async Task ResetCategoryForDrawAsync(AppDbContext db, Guid eventId, bool isFinals)
    {
        // Deletes and saves at once, before any new draw is built.
        db.Matches.RemoveRange(await StageMatches(db, eventId, isFinals).ToListAsync());
        await db.SaveChangesAsync();
    }

    private static IQueryable<Match> StageMatches(AppDbContext db, Guid eventId, bool isFinals)
        => isFinals
            ? db.Matches.Where(m => m.EventId == eventId && m.DrawStage == MatchStageHelper.FinalsStage)
            : db.Matches.Where(m => m.EventId == eventId && m.DrawStage != MatchStageHelper.FinalsStage);
}
