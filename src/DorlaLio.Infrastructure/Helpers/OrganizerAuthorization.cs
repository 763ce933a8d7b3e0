/*
 * Decides tournament access. Admins pass at once; anyone else must own the tournament through its
 * organizer profile or hold an approved staff assignment on it.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>يسمح للأدمن بكل البطولات، وللمنظّم ببطولاته وبالبطولات المعتمد عليها كطاقم.</summary>
internal static class OrganizerAuthorization
{
    public static bool IsAdmin(string? userRole) => CourtStaffAuthorization.IsAdmin(userRole);

    public static async Task<bool> CanAccessTournamentAsync(AppDbContext db, Guid tournamentId, string userId, string? userRole)
    {
        if (IsAdmin(userRole))
            return true;

        // The staff query runs only when the ownership query finds nothing. Unapproved assignments
        // give no access.
        return await db.Tournaments.AnyAsync(t => t.Id == tournamentId && t.OrganizerProfile.UserId == userId)
               || await db.TournamentStaffAssignments.AnyAsync(a => a.TournamentId == tournamentId && a.UserId == userId && a.IsApproved);
    }
}
