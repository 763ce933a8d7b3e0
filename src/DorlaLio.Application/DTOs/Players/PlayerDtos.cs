/*
 * Player profiles with win and loss totals and lists of recent results and upcoming fixtures. Each
 * list entry is a match summary seen from the player's side. The file also holds the profile
 * create and update bodies and a prediction leaderboard row.
 */
namespace DorlaLio.Application.DTOs.Players;

public class PlayerProfileDto
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? FullNameAr { get; set; }
    public string? FullNameEn { get; set; }
    public int Ranking { get; set; }
    public string Country { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public DateTime? DateOfBirth { get; set; }
    /// <summary>
    /// Age is its own nullable field beside DateOfBirth; this shape does not compute one from the
    /// other.
    /// </summary>
    public int? Age { get; set; }
    public string? Gender { get; set; }
    public string? AvatarUrl { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsFollowing { get; set; }
    /// <summary>
    /// Wins and Losses are plain counts; this shape does not compute them from RecentResults.
    /// </summary>
    public int Wins { get; set; }
    public int Losses { get; set; }
    /// <summary>
    /// RecentResults and UpcomingFixtures both use PlayerMatchSummaryDto, so the two lists carry
    /// the same fields.
    /// </summary>
    public List<PlayerMatchSummaryDto> RecentResults { get; set; } = [];
    public List<PlayerMatchSummaryDto> UpcomingFixtures { get; set; } = [];
}

public class PlayerMatchSummaryDto
{
    public Guid MatchId { get; set; }
    public Guid TournamentId { get; set; }
    public string TournamentName { get; set; } = string.Empty;
    public string? EventName { get; set; }
    public string Round { get; set; } = string.Empty;
    /// <summary>
    /// OpponentPlayerProfileId is nullable while OpponentName is a non-null string, so a summary
    /// can name an opponent who has no profile id.
    /// </summary>
    public Guid? OpponentPlayerProfileId { get; set; }
    public string OpponentName { get; set; } = string.Empty;
    /// <summary>
    /// Won is a nullable bool: true, false, or null when no outcome is set.
    /// </summary>
    public bool? Won { get; set; }
    public string Score { get; set; } = string.Empty;
    /// <summary>
    /// Status is a string here, not the MatchStatus enum used on MatchDto.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public DateTime ScheduledAt { get; set; }
}

public class CreatePlayerProfileRequest
{
    /// <summary>
    /// Ranking is a required int, so every create body carries a ranking.
    /// </summary>
    public int Ranking { get; set; }
    public string Country { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string? Gender { get; set; }
    public string? AvatarUrl { get; set; }
}

/// <summary>
/// Has the same fields as CreatePlayerProfileRequest but is a separate class, so a change to one
/// does not reach the other.
/// </summary>
public class UpdatePlayerProfileRequest
{
    public int Ranking { get; set; }
    public string Country { get; set; } = string.Empty;
    public string? Bio { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string? Gender { get; set; }
    public string? AvatarUrl { get; set; }
}

public class LeaderboardEntryDto
{
    public string UserId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    /// <summary>
    /// TotalPoints, CorrectPredictions and TotalPredictions are separate ints; this shape does not
    /// compute any of them.
    /// </summary>
    public int TotalPoints { get; set; }
    public int CorrectPredictions { get; set; }
    public int TotalPredictions { get; set; }
}
