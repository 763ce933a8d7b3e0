/*
 * Data shapes for the admin area: a dashboard count summary, a user overview, and request bodies
 * for creating, updating, activating, merging and scoping users. Court staff and tournament
 * organizers have their own shapes. The create request leaves nearly every field nullable, while
 * the update request keeps FullName as a non-null string, so the two signal a missing value
 * differently. Court and tournament id lists start as empty lists in every shape that has them, so
 * an instance built without them holds an empty list rather than null.
 */
namespace DorlaLio.Application.DTOs.Admin;

public class DashboardStatsDto
{
    /// <summary>
    /// Counts are plain ints, so a stat that is never assigned reads as zero rather than missing.
    /// </summary>
    public int TotalUsers { get; set; }
    public int TotalTournaments { get; set; }
    public int TotalMatches { get; set; }
    public int TotalBookings { get; set; }
    public int TotalNewsArticles { get; set; }
    public int ActiveCourts { get; set; }
}

public class AdminUserOverviewDto
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string FullNameAr { get; set; } = string.Empty;
    public string? FullNameEn { get; set; }
    public string Role { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool PendingApproval { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? ScopeSummary { get; set; }
    public string? Country { get; set; }
    /// <summary>
    /// Ranking is nullable here, unlike the non-nullable Ranking on PlayerProfileDto, so an account
    /// can show no ranking at all.
    /// </summary>
    public int? Ranking { get; set; }
    public string? PhoneNumber { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string? Gender { get; set; }
    public string? AvatarUrl { get; set; }
    public string? CompanyName { get; set; }
    /// <summary>
    /// CourtIds and TournamentIds are two independent lists; nothing in this shape ties a court to
    /// a tournament.
    /// </summary>
    public List<Guid> CourtIds { get; set; } = [];
    public List<Guid> TournamentIds { get; set; } = [];
    /// <summary>Set only when the account was created without a password.</summary>
    public string? TemporaryPassword { get; set; }
}

public class CreateAdminUserRequest
{
    /// <summary>
    /// Every string here is nullable, including Email, Password and Role, so a request body can
    /// leave any of them out; Role is free text rather than the UserRole enum used on the marketing
    /// requests.
    /// </summary>
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string? FullName { get; set; }
    public string? FullNameAr { get; set; }
    public string? FullNameEn { get; set; }
    public string? Role { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// IsActive and ApproveTournamentsImmediately are plain bools, so a value that is left out
    /// cannot be told apart from false.
    /// </summary>
    public bool IsActive { get; set; }
    public List<Guid> CourtIds { get; set; } = [];
    public List<Guid> TournamentIds { get; set; } = [];
    public bool ApproveTournamentsImmediately { get; set; }
    public int? Ranking { get; set; }
    public string? Country { get; set; }
    public string? Gender { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string? AvatarUrl { get; set; }
    public string? CompanyName { get; set; }
}

public class UpdateAdminUserRequest
{
    public bool IsActive { get; set; }
    /// <summary>
    /// FullName is the only non-nullable string in this shape and defaults to empty, so a missing
    /// name arrives as an empty string rather than null.
    /// </summary>
    public string FullName { get; set; } = string.Empty;
    public string? FullNameAr { get; set; }
    public string? FullNameEn { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// Password is nullable, so an update body can carry the other fields with no password.
    /// </summary>
    public string? Password { get; set; }
    public string? CompanyName { get; set; }
    public List<Guid> TournamentIds { get; set; } = [];
    public List<Guid> CourtIds { get; set; } = [];
    public bool ApproveTournamentsImmediately { get; set; }
    public string? Country { get; set; }
    public int? Ranking { get; set; }
    public string? Gender { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string? AvatarUrl { get; set; }
}

public class AssignUserStaffScopeRequest
{
    /// <summary>
    /// Nullable bools give each flag three states, so null (not sent) is distinct from an explicit
    /// false.
    /// </summary>
    public bool? EnableCourtStaff { get; set; }
    public bool? EnableOrganizer { get; set; }
    /// <summary>"CourtStaff" or "Organizer"; used when the Enable* flags are absent.</summary>
    public string? Role { get; set; }
    public List<Guid> CourtIds { get; set; } = [];
    public List<Guid> TournamentIds { get; set; } = [];
    public string? CompanyName { get; set; }
    public bool ApproveTournamentsImmediately { get; set; }
}

public class SetUserActiveRequest
{
    public bool IsActive { get; set; }
}

public class AdminSetUserPasswordRequest
{
    public string? NewPassword { get; set; }
}

public class MergeUsersRequest
{
    /// <summary>
    /// Both ids are nullable strings, matching the string Id that identifies users in the other
    /// admin shapes.
    /// </summary>
    public string? SourceUserId { get; set; }
    public string? TargetUserId { get; set; }
}

public class CourtStaffUserDto
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    /// <summary>
    /// CourtIds and CourtNames are typed as IEnumerable, so the setters accept any sequence,
    /// including a lazily evaluated one that runs again each time it is enumerated.
    /// </summary>
    public IEnumerable<Guid> CourtIds { get; set; } = [];
    public IEnumerable<string> CourtNames { get; set; } = [];
    public string? TemporaryPassword { get; set; }
}

public class CreateCourtStaffRequest
{
    public string? Email { get; set; }
    public string? Password { get; set; }
    /// <summary>
    /// Unlike CreateAdminUserRequest, FullName here is non-nullable and defaults to empty.
    /// </summary>
    public string FullName { get; set; } = string.Empty;
    public List<Guid> CourtIds { get; set; } = [];
}

public class UpdateCourtStaffCourtsRequest
{
    public List<Guid> CourtIds { get; set; } = [];
}

public class TournamentOrganizerUserDto
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    /// <summary>
    /// Each assignment pairs one tournament with its own IsApproved flag, so approval is held per
    /// tournament rather than once per organizer.
    /// </summary>
    public IEnumerable<TournamentOrganizerAssignmentDto> Assignments { get; set; } = [];
    public string? TemporaryPassword { get; set; }
}

public class TournamentOrganizerAssignmentDto
{
    public Guid TournamentId { get; set; }
    public string TournamentName { get; set; } = string.Empty;
    public bool IsApproved { get; set; }
}

public class CreateTournamentOrganizerRequest
{
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public List<Guid> TournamentIds { get; set; } = [];
    /// <summary>
    /// ApproveImmediately is a single flag for the whole body, not one flag per tournament id.
    /// </summary>
    public bool ApproveImmediately { get; set; }
}

public class UpdateTournamentOrganizerRequest
{
    /// <summary>
    /// The body carries only tournament ids and the approval flag; the organizer being changed is
    /// not part of it.
    /// </summary>
    public List<Guid> TournamentIds { get; set; } = [];
    public bool ApproveImmediately { get; set; }
}
