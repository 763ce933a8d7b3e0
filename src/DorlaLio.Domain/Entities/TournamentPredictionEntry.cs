/*
 * A named team offered for predictions in a tournament category, with a sort order; its players
 * are held as TournamentPredictionEntryPlayer rows.
 */
namespace DorlaLio.Domain.Entities;

public class TournamentPredictionEntry
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string TeamName { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public ICollection<TournamentPredictionEntryPlayer> Players { get; set; } = new List<TournamentPredictionEntryPlayer>();
}
