/*
 * Assigns a user to staff a tournament, with an approval flag, an optional approval time and a
 * creation time.
 */
namespace DorlaLio.Domain.Entities;

public class TournamentStaffAssignment
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public Guid TournamentId { get; set; }
    public Tournament Tournament { get; set; } = null!;
    public bool IsApproved { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
