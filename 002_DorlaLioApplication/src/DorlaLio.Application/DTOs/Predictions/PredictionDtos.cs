namespace DorlaLio.Application.DTOs.Predictions;

public class PredictionDto
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public Guid? MatchId { get; set; }
    public string MatchRound { get; set; } = string.Empty;
    public Guid TournamentId { get; set; }
    public string TournamentName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public Guid PredictedWinnerPlayerProfileId { get; set; }
    public string PredictedWinnerName { get; set; } = string.Empty;
    public Guid? PredictedEntryId { get; set; }
    public string PredictedTeamName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public int? PointsEarned { get; set; }
}

/// <summary>The recorded outcome of a tournament's predictions (champion and the users who guessed right).</summary>
public class TournamentPredictionResultsDto
{
    public Guid? ChampionPlayerProfileId { get; set; }
    public string? ChampionName { get; set; }
    public int TotalPredictions { get; set; }
    public int CorrectCount { get; set; }
    public DateTime RecordedAt { get; set; }
    public List<TournamentPredictionWinnerDto> Winners { get; set; } = [];
}

public class TournamentPredictionWinnerDto
{
    public string UserId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public Guid PredictedPlayerProfileId { get; set; }
    public string PredictedPlayerName { get; set; } = string.Empty;
    public int PointsEarned { get; set; }
}
