/*
 * Staff summaries: an organizer with tournament and match counts, and a court staffer with court
 * and booking counts.
 */
using DorlaLio.Application.DTOs.Auth;

namespace DorlaLio.Application.DTOs.Staff;

public class OrganizerStaffSummaryDto
{
    /// <summary>
    /// Starts as a new UserDto, so it is not null on a fresh instance.
    /// </summary>
    public UserDto User { get; set; } = new();
    public string? CompanyName { get; set; }
    public int AssignedTournaments { get; set; }
    public int ApprovedTournaments { get; set; }
    public int UpcomingMatches { get; set; }
    public List<string> TournamentNames { get; set; } = [];
}

public class CourtStaffSummaryDto
{
    public UserDto User { get; set; } = new();
    public int AssignedCourts { get; set; }
    public int TodayBookings { get; set; }
    public int PendingBookings { get; set; }
    public List<string> CourtNames { get; set; } = [];
}
