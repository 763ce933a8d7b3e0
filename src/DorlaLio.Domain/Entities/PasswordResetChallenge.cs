/*
 * One password-reset attempt for an identifier key on a channel: the hashed code, the attempts
 * made, the expiry time, and when it was used.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class PasswordResetChallenge
{
    public Guid Id { get; set; }
    public string IdentifierKey { get; set; } = string.Empty;
    public PasswordResetChannel Channel { get; set; }
    public string? UserId { get; set; }
    public string? CodeHash { get; set; }
    public int AttemptCount { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? ConsumedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
