/*
 * Shapes for a user's follows and their profile summary. The summary combines the account,
 * optional player and organizer profiles, and two counts.
 */
using DorlaLio.Application.DTOs.Auth;
using DorlaLio.Application.DTOs.Organizers;
using DorlaLio.Application.DTOs.Players;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.Profile;

public class UserFollowDto
{
    public Guid Id { get; set; }
    public FavoriteEntityType EntityType { get; set; }
    public Guid EntityId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    public string? ImageUrl { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class FollowRequest
{
    public FavoriteEntityType EntityType { get; set; }
    public Guid EntityId { get; set; }
}

public class UserProfileSummaryDto
{
    /// <summary>
    /// Starts as null despite the non-nullable type (null!), so whoever builds the summary has to
    /// set it.
    /// </summary>
    public UserDto User { get; set; } = null!;
    public PlayerProfileDto? PlayerProfile { get; set; }
    public OrganizerProfileDto? OrganizerProfile { get; set; }
    public int FollowingCount { get; set; }
    public int UnreadNotificationCount { get; set; }
}
