/*
 * Identity user extended with a full name, a text role defaulting to Player, approval and active
 * flags, a UTC creation time, and flags for email or birth-date changes.
 */
using Microsoft.AspNetCore.Identity;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Infrastructure.Identity;

public class ApplicationUser : IdentityUser
{
    public string FullName { get; set; } = string.Empty;
    public bool PendingApproval { get; set; } = false;
    public string Role { get; set; } = UserRole.Player.ToString();
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool HasChangedEmail { get; set; } = false;
    public bool HasChangedDateOfBirth { get; set; } = false;
}
