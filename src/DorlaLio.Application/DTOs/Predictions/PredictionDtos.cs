/*
 * Data shapes for tournament predictions: what a user picked, the tournaments and entries open to
 * picking, the admin view of every prediction, the recorded results, and the request bodies for
 * placing a prediction, adding an entry and creating an external prediction tournament. None of
 * them has behaviour. String and list properties start as empty values rather than null, while the
 * optional inputs on the request classes are nullable.
 */
namespace DorlaLio.Application.DTOs.Predictions;

public class PredictionDto
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a prediction need not belong to a match, whereas TournamentId is always
    /// present.
    /// </summary>
    public Guid? MatchId { get; set; }
    public string MatchRound { get; set; } = string.Empty;
    public Guid TournamentId { get; set; }
    public string TournamentName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public Guid PredictedWinnerPlayerProfileId { get; set; }
    public string PredictedWinnerName { get; set; } = string.Empty;
    /// <summary>
    /// The entry reference is optional, but PredictedWinnerPlayerProfileId above is non-nullable,
    /// so every prediction carries a player profile id even when an entry is also given.
    /// </summary>
    public Guid? PredictedEntryId { get; set; }
    public string PredictedTeamName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Nullable, so "no score" (null) is kept distinct from a score of 0.
    /// </summary>
    public int? PointsEarned { get; set; }
}

/// <summary>The recorded outcome of a tournament's predictions (champion and the users who guessed right).</summary>
public class TournamentPredictionResultsDto
{
    /// <summary>
    /// Champion id and name are separate nullable values, and nothing in this class ties one to the
    /// other.
    /// </summary>
    public Guid? ChampionPlayerProfileId { get; set; }
    public string? ChampionName { get; set; }
    public int TotalPredictions { get; set; }
    /// <summary>
    /// CorrectCount is its own number beside the Winners list, and this class does not keep the two
    /// in step.
    /// </summary>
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

/// <summary>A tournament open to predictions, with the signed-in user's state.</summary>
public class PredictionTournamentDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string TournamentType { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Prizes { get; set; } = string.Empty;
    public string PredictionPrizes { get; set; } = string.Empty;
    public DateTime? PredictionClosesAt { get; set; }
    public string? ImageUrl { get; set; }
    public List<string> Categories { get; set; } = [];
    /// <summary>
    /// A single flag next to the per-category PredictedCategories list below, and neither is
    /// derived from the other here.
    /// </summary>
    public bool AlreadyPredicted { get; set; }
    public List<string> PredictedCategories { get; set; } = [];
    public int PredictionCount { get; set; }
    public bool IsExternalPrediction { get; set; }
}

public class PredictionPlayerDto
{
    public Guid PlayerProfileId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Country { get; set; }
    public string? AvatarUrl { get; set; }
}

/// <summary>
/// Has the same four properties as PredictionPlayerDto but is a separate type, used for the items
/// of PredictionEntryDto.Players.
/// </summary>
public class PredictionEntryPlayerDto
{
    public Guid PlayerProfileId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Country { get; set; }
    public string? AvatarUrl { get; set; }
}

/// <summary>A player or team that can be predicted as a category's winner.</summary>
public class PredictionEntryDto
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string TeamName { get; set; } = string.Empty;
    /// <summary>
    /// Players is a list, so an entry can hold one player or several under TeamName.
    /// </summary>
    public int SortOrder { get; set; }
    public List<PredictionEntryPlayerDto> Players { get; set; } = [];
}

public class AdminTournamentPredictionDto
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string UserFullName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public Guid? PredictedEntryId { get; set; }
    public string PredictedLabel { get; set; } = string.Empty;
    public Guid PredictedWinnerPlayerProfileId { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Nullable bool, so it has three states: true, false and null.
    /// </summary>
    public bool? IsCorrect { get; set; }
    public int? PointsEarned { get; set; }
}

public class CreatePredictionEntryRequest
{
    /// <summary>
    /// Players can be given as existing profile ids, as free-text guest names, or both, and every
    /// property may be missing.
    /// </summary>
    public string? Category { get; set; }
    public List<Guid>? PlayerProfileIds { get; set; }
    public List<string>? GuestPlayerNames { get; set; }
    public string? TeamName { get; set; }
}

public class CreateExternalPredictionRequest
{
    public string? Name { get; set; }
    /// <summary>
    /// Carries both a Categories list and a single Category string, and both are optional.
    /// </summary>
    public List<string>? Categories { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// StartDate is a required value, while EndDate and PredictionClosesAt may be left out.
    /// </summary>
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? PredictionClosesAt { get; set; }
    /// <summary>
    /// Players are plain name strings here, unlike CreatePredictionEntryRequest, which also accepts
    /// profile ids.
    /// </summary>
    public List<string>? PlayerNames { get; set; }
    public string? Location { get; set; }
    public string? Description { get; set; }
    public string? PredictionPrizes { get; set; }
}

public class ExternalPredictionCreatedDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Category { get; set; } = string.Empty;
    public string TournamentType { get; set; } = string.Empty;
    public string PredictionPrizes { get; set; } = string.Empty;
    public DateTime? PredictionClosesAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public int PlayersAdded { get; set; }
    public bool IsExternalPrediction { get; set; }
}

public class CreatePredictionRequest
{
    public Guid TournamentId { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// Entry id and player profile id are both nullable, so a request can name the pick either way,
    /// and TournamentId is the only non-nullable field.
    /// </summary>
    public Guid? PredictedEntryId { get; set; }
    public Guid? PredictedWinnerPlayerProfileId { get; set; }
}
