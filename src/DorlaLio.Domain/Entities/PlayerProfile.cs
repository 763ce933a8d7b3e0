/*
 * A player's profile on a user account: Arabic and English full names, ranking, country, bio,
 * birth date, gender, avatar and sort order.
 */
namespace DorlaLio.Domain.Entities;

public class PlayerProfile
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string? FullNameAr { get; set; }
    public string? FullNameEn { get; set; }
    /// <summary>
    /// BracketGenerator sorts subscribed entrants by this ascending, so a lower Ranking enters the
    /// draw earlier.
    /// </summary>
    public int Ranking { get; set; }
    public string Country { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string? Gender { get; set; }
    public string? AvatarUrl { get; set; }
    public int DisplaySortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
}
