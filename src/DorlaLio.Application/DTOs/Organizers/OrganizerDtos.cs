/*
 * Organizer profile read shape, plus its create and update bodies.
 */
namespace DorlaLio.Application.DTOs.Organizers;

public class OrganizerProfileDto
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public string? Website { get; set; }
    public string? LogoUrl { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CreateOrganizerProfileRequest
{
    /// <summary>
    /// CompanyName is non-null and defaults to empty; Bio, Website and LogoUrl are optional.
    /// </summary>
    public string CompanyName { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public string? Website { get; set; }
    public string? LogoUrl { get; set; }
}

/// <summary>
/// Has the same fields as CreateOrganizerProfileRequest but is a separate class, so a field added
/// to one is not added to the other.
/// </summary>
public class UpdateOrganizerProfileRequest
{
    public string CompanyName { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public string? Website { get; set; }
    public string? LogoUrl { get; set; }
}
