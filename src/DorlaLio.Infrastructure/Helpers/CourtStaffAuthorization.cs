/*
 * Decides court access from a role string and, for court staff, from a matching row in
 * CourtStaffAssignments. Role names are compared case-insensitively with the UserRole enum names.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>يسمح للأدمن بكل الملاعب، وموظف الملعب بالملاعب المعيّنة له فقط.</summary>
internal static class CourtStaffAuthorization
{
    public static bool IsAdmin(string? userRole)
        => string.Equals(userRole, UserRole.Admin.ToString(), StringComparison.OrdinalIgnoreCase);

    public static bool IsCourtStaff(string? userRole)
        => string.Equals(userRole, UserRole.CourtStaff.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Admin is checked first, so admins never reach the database. A null or any other role is
    /// refused without a query, and staff need a row matching both userId and courtId.
    /// </summary>
    public static async Task<bool> CanAccessCourtAsync(AppDbContext db, Guid courtId, string userId, string? userRole)
    {
        if (IsAdmin(userRole))
            return true;
        if (!IsCourtStaff(userRole))
            return false;

        return await db.CourtStaffAssignments.AnyAsync(a => a.UserId == userId && a.CourtId == courtId);
    }
}
