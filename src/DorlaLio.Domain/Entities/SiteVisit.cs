/*
 * One recorded page visit: a visitor key, an optional user, and the path, user agent, IP address
 * and time.
 */
namespace DorlaLio.Domain.Entities;

public class SiteVisit
{
    public Guid Id { get; set; }
    public string VisitorKey { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? Path { get; set; }
    public string? UserAgent { get; set; }
    public string? IpAddress { get; set; }
    public DateTime OccurredAt { get; set; }
}
