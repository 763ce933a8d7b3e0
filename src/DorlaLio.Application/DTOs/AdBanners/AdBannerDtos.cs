/*
 * Shapes ad banner data: one DTO that the API returns, plus the request bodies for creating and
 * updating a banner. Requests leave the start and end dates optional, while the returned banner
 * always carries both.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.AdBanners;

public class AdBannerDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public AdBannerPlacement Placement { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    public string? VideoUrl { get; set; }
    public string? LinkUrl { get; set; }
    public string? AltText { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public AdSchedulePreset SchedulePreset { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    /// <summary>"Inactive", "Scheduled", "Expired" or "Live".</summary>
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class CreateAdBannerRequest
{
    public string Name { get; set; } = string.Empty;
    public AdBannerPlacement Placement { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    public string? VideoUrl { get; set; }
    public string? LinkUrl { get; set; }
    public string? AltText { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public AdSchedulePreset SchedulePreset { get; set; }
    /// <summary>
    /// A request body that omits IsActive keeps this initializer, so a new banner is active unless
    /// false is sent.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
}

/// <summary>
/// Updates accept exactly the create shape, inherited without changes.
/// </summary>
public class UpdateAdBannerRequest : CreateAdBannerRequest
{
}
