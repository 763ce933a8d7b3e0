/*
 * Tells whether a competition already has group-stage matches, or started ones, by querying
 * matches whose DrawStage is "group". Callers pair a true result with RegenerationBlockedMessage.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>Keeps a competition's group stage from being overwritten by a new draw.</summary>
internal static class GroupMatchGuard
{
    public const string RegenerationBlockedMessage =
        "This competition already has group matches (or they have started). Replace the existing draw or delete its matches first.";

    public static Task<bool> ExistsGroupMatchAsync(AppDbContext db, Guid eventId)
        => db.Matches.AnyAsync(m => m.EventId == eventId && m.DrawStage == "group");

    /// <summary>
    /// Only in-progress or completed matches count as started; any other status does not.
    /// </summary>
    public static Task<bool> HasStartedGroupMatchAsync(AppDbContext db, Guid eventId)
        => db.Matches.AnyAsync(m => m.EventId == eventId && m.DrawStage == "group"
            && (m.Status == MatchStatus.InProgress || m.Status == MatchStatus.Completed));
}
