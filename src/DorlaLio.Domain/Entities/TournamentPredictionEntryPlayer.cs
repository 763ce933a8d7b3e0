/*
 * One player profile on a prediction team entry, with its position in that team.
 */
namespace DorlaLio.Domain.Entities;

public class TournamentPredictionEntryPlayer
{
    public Guid Id { get; set; }
    public Guid EntryId { get; set; }
    public TournamentPredictionEntry Entry { get; set; } = null!;
    public Guid PlayerProfileId { get; set; }
    public int SortOrder { get; set; }
}
