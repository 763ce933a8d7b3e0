/*
 * A user's request for a staff role. It holds a review status, optional court and tournament id
 * lists as JSON, a company name, a note, and who reviewed it and when.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class StaffRoleRequest
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public UserRole RequestedRole { get; set; }
    public StaffRoleRequestStatus Status { get; set; }
    public string? CourtIdsJson { get; set; }
    public string? TournamentIdsJson { get; set; }
    public string? CompanyName { get; set; }
    public string? Note { get; set; }
    public string? ReviewedByUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ReviewedAt { get; set; }
}
