/*
 * Works out a user's role names by merging the stored Role string with roles implied by related
 * rows: a player profile, a court staff assignment, or an organizer profile or approved tournament
 * staff assignment. All comparisons ignore case. ResolveAsync returns the set in a fixed rank
 * order, and PickPrimary picks one role by the precedence Admin, Player, Organizer, CourtStaff.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

internal static class UserRoleResolver
{
    public static async Task<List<string>> ResolveAsync(AppDbContext db, ApplicationUser user)
    {
        // A stored "player" keeps its own casing, because a later Add("Player") matches it
        // case-insensitively and adds nothing.
        var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(user.Role))
            roles.Add(user.Role.Trim());

        var isPlayer = await db.PlayerProfiles.AsNoTracking().AnyAsync(p => p.UserId == user.Id);
        // A stored "User" role is promoted to Player even without a profile.
        if (isPlayer || roles.Contains("Player") || roles.Contains("User"))
            roles.Add("Player");

        var isCourtStaff = await db.CourtStaffAssignments.AsNoTracking().AnyAsync(a => a.UserId == user.Id);
        if (isCourtStaff || roles.Contains("CourtStaff"))
            roles.Add("CourtStaff");

        var isOrganizer = await db.OrganizerProfiles.AsNoTracking().AnyAsync(p => p.UserId == user.Id);
        // Approved tournament staff also count as organizers; this query runs only when no
        // organizer profile exists.
        if (!isOrganizer)
        {
            isOrganizer = await db.TournamentStaffAssignments.AsNoTracking()
                .AnyAsync(a => a.UserId == user.Id && a.IsApproved);
        }

        if (isOrganizer || roles.Contains("Organizer"))
            roles.Add("Organizer");

        if (roles.Contains("Admin"))
            roles.Add("Admin");

        // Player replaces the generic User, so a stored "User" with a profile yields ["Player"],
        // not both.
        if (roles.Contains("Player"))
            roles.Remove("User");

        return Order(roles);
    }

    public static string PickPrimary(IReadOnlyCollection<string> roles)
    {
        if (roles.Contains("Admin", StringComparer.OrdinalIgnoreCase)) return "Admin";
        if (roles.Contains("Player", StringComparer.OrdinalIgnoreCase)) return "Player";
        if (roles.Contains("Organizer", StringComparer.OrdinalIgnoreCase)) return "Organizer";
        if (roles.Contains("CourtStaff", StringComparer.OrdinalIgnoreCase)) return "CourtStaff";
        // Roles outside the four known ones return the first entry, and an empty collection
        // returns "User".
        return roles.FirstOrDefault() ?? "User";
    }

    private static List<string> Order(IEnumerable<string> roles)
    {
        var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["Admin"] = 0,
            ["Player"] = 1,
            ["Organizer"] = 2,
            ["CourtStaff"] = 3,
            ["User"] = 4
        };

        // Unknown names rank 99 and sort alphabetically after known ones, so
        // {"Coach","Organizer","Admin"} becomes Admin, Organizer, Coach.
        return roles
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(r => rank.TryGetValue(r, out var i) ? i : 99)
            .ThenBy(r => r, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
