/*
 * A user's request for a staff role, in the form listed for review and in the form submitted.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.StaffRoleRequests;

public class StaffRoleRequestDto
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// RequestedRole and Status are text here, while the create request takes RequestedRole as the
    /// UserRole enum.
    /// </summary>
    public string RequestedRole { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Ids and names come as parallel lists for courts and for tournaments, and this class does not
    /// check that they line up.
    /// </summary>
    public List<Guid> CourtIds { get; set; } = [];
    public List<string> CourtNames { get; set; } = [];
    public List<Guid> TournamentIds { get; set; } = [];
    public List<string> TournamentNames { get; set; } = [];
    public string? CompanyName { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ReviewedAt { get; set; }
    public bool UserPendingApproval { get; set; }
    public bool UserIsActive { get; set; }
}

public class CreateStaffRoleRequestDto
{
    public UserRole RequestedRole { get; set; }
    public List<Guid> CourtIds { get; set; } = [];
    public List<Guid> TournamentIds { get; set; } = [];
    public string? CompanyName { get; set; }
    public string? Note { get; set; }
}
