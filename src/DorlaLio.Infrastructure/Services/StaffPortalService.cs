/*
 * Builds dashboard summaries for organizer and court-staff users. Each method loads the user and
 * checks the resolved roles, with Admin passing either check. A missing account and a missing role
 * return the same "not found" failure. The organizer summary merges tournaments the user owns
 * through an organizer profile with those they are approved to staff. The court summary counts
 * bookings on the courts assigned to the user. Count queries are skipped when there are no ids to
 * filter by.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Staff;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Mapping;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace DorlaLio.Infrastructure.Services;

public class StaffPortalService : IStaffPortalService
{
    private readonly AppDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;

    public StaffPortalService(AppDbContext db, UserManager<ApplicationUser> userManager)
    {
        _db = db;
        _userManager = userManager;
    }

    public async Task<ApiResponse<OrganizerStaffSummaryDto>> GetOrganizerSummaryAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
            return ApiResponse<OrganizerStaffSummaryDto>.Fail("Organizer account not found.");

        var roles = await UserRoleResolver.ResolveAsync(_db, user);
        if (!roles.Contains("Organizer") && !roles.Contains("Admin"))
            return ApiResponse<OrganizerStaffSummaryDto>.Fail("Organizer account not found.");

        var profile = await _db.OrganizerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
        var assignments = await _db.TournamentStaffAssignments
            .Include(a => a.Tournament)
            .Where(a => a.UserId == userId)
            .ToListAsync();

        // Only approved assignments grant access to a tournament's matches. Pending ones are still
        // counted in AssignedTournaments below.
        var approvedAssigned = assignments
            .Where(a => a.IsApproved)
            .Select(a => a.TournamentId)
            .ToList();

        var ownedIds = await _db.Tournaments
            .Where(t => t.OrganizerProfile.UserId == userId)
            .Select(t => t.Id)
            .ToListAsync();

        // Distinct stops a tournament that is both owned and approved from counting twice. For
        // example, owned {1,2} and approved {2,3} give {1,2,3}, a count of 3.
        var allTournamentIds = ownedIds
            .Concat(approvedAssigned)
            .Distinct()
            .ToList();

        var tournamentNames = assignments
            .Where(a => a.IsApproved)
            .Select(a => a.Tournament.Name)
            .ToList();

        var ownedNames = await _db.Tournaments
            .Where(t => ownedIds.Contains(t.Id))
            .Select(t => t.Name)
            .ToListAsync();

        // Names are deduplicated as strings, so two different tournaments with the same name
        // appear once in the list. Their ids still count separately in ApprovedTournaments.
        tournamentNames = tournamentNames
            .Concat(ownedNames)
            .Distinct()
            .OrderBy(n => n)
            .ToList();

        // Counts matches not yet completed that are scheduled no earlier than 24 hours before now.
        // At 10:00 UTC, a match from 11:00 the previous day still counts, but one from 09:00 does
        // not.
        var upcomingMatches = allTournamentIds.Count == 0
            ? 0
            : await _db.Matches.CountAsync(m =>
                allTournamentIds.Contains(m.TournamentId)
                && m.Status != MatchStatus.Completed
                && m.ScheduledAt >= DateTime.UtcNow.AddDays(-1));

        // AssignedTournaments counts every assignment row, approved or not. ApprovedTournaments
        // counts the merged owned-plus-approved set, so it can exceed AssignedTournaments.
        return ApiResponse<OrganizerStaffSummaryDto>.Ok(new OrganizerStaffSummaryDto
        {
            User = user.ToDto(),
            CompanyName = profile?.CompanyName,
            AssignedTournaments = assignments.Count,
            ApprovedTournaments = allTournamentIds.Count,
            UpcomingMatches = upcomingMatches,
            TournamentNames = tournamentNames
        });
    }

    public async Task<ApiResponse<CourtStaffSummaryDto>> GetCourtStaffSummaryAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
            return ApiResponse<CourtStaffSummaryDto>.Fail("Court staff account not found.");

        var roles = await UserRoleResolver.ResolveAsync(_db, user);
        if (!roles.Contains("CourtStaff") && !roles.Contains("Admin"))
            return ApiResponse<CourtStaffSummaryDto>.Fail("Court staff account not found.");

        // An empty list here yields zero courts, no names and both booking counts as 0.
        var courtIds = await _db.CourtStaffAssignments
            .Where(a => a.UserId == userId)
            .Select(a => a.CourtId)
            .ToListAsync();

        var courtNames = await _db.Courts
            .Where(c => courtIds.Contains(c.Id))
            .OrderBy(c => c.Name)
            .Select(c => c.Name)
            .ToListAsync();

        // Today's window runs from UTC midnight up to, but excluding, the next midnight. A booking
        // starting at 23:59 UTC counts, and one at 00:00 the next day does not.
        var today = DateTime.UtcNow.Date;
        var tomorrow = today.AddDays(1);
        var todayBookings = courtIds.Count == 0
            ? 0
            : await _db.Bookings.CountAsync(b =>
                courtIds.Contains(b.CourtId)
                && b.Status != BookingStatus.Cancelled
                && b.StartTime >= today
                && b.StartTime < tomorrow);

        // Pending bookings are counted on any date, past or future, unlike the today-only count
        // above.
        var pendingBookings = courtIds.Count == 0
            ? 0
            : await _db.Bookings.CountAsync(b =>
                courtIds.Contains(b.CourtId)
                && b.Status == BookingStatus.Pending);

        return ApiResponse<CourtStaffSummaryDto>.Ok(new CourtStaffSummaryDto
        {
            User = user.ToDto(),
            AssignedCourts = courtIds.Count,
            TodayBookings = todayBookings,
            PendingBookings = pendingBookings,
            CourtNames = courtNames
        });
    }
}
