/*
 * A user's prediction in a tournament category, optionally for one match. It holds a required
 * predicted winner profile, an optional predicted team entry, and the points earned, which stay
 * null until set.
 */
namespace DorlaLio.Domain.Entities;

public class Prediction
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public Guid? MatchId { get; set; }
    public Match? Match { get; set; }
    public Guid TournamentId { get; set; }
    public Tournament Tournament { get; set; } = null!;
    public string Category { get; set; } = string.Empty;
    public Guid PredictedWinnerPlayerProfileId { get; set; }
    public PlayerProfile PredictedWinnerPlayerProfile { get; set; } = null!;
    public Guid? PredictedEntryId { get; set; }
    public TournamentPredictionEntry? PredictedEntry { get; set; }
    public int? PointsEarned { get; set; }
    public DateTime CreatedAt { get; set; }
}
