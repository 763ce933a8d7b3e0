/*
 * The organizer side of a user account: company name, optional bio, website and logo, and creation
 * time.
 */
namespace DorlaLio.Domain.Entities;

public class OrganizerProfile
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public string? Website { get; set; }
    public string? LogoUrl { get; set; }
    public DateTime CreatedAt { get; set; }
}
