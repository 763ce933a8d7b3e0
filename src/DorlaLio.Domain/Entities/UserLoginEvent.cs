/*
 * One recorded sign-in by a user, with an optional name and email and the time.
 */
namespace DorlaLio.Domain.Entities;

public class UserLoginEvent
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public DateTime OccurredAt { get; set; }
}
