/*
 * A seat on one side of a match, holding the player profile, an optional seed, an availability
 * value and the match the player won to get here.
 */
namespace DorlaLio.Domain.Entities;

public class MatchPlayer
{
    public Guid Id { get; set; }
    public Guid MatchId { get; set; }
    public Match Match { get; set; } = null!;
    // Guid.Empty marks an empty (not yet known) seat.
    public Guid PlayerProfileId { get; set; }
    public PlayerProfile PlayerProfile { get; set; } = null!;
    public int Side { get; set; }
    public int? Seed { get; set; }
    public string? Availability { get; set; }
    public Guid? WinnerFromMatchId { get; set; }
}
