/*
 * Links a user to a court they staff, recording when the link was made.
 */
namespace DorlaLio.Domain.Entities;

public class CourtStaffAssignment
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public Guid CourtId { get; set; }
    public Court Court { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
}
