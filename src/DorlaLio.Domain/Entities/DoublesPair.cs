/*
 * A doubles team in a tournament; each of its two players has an optional profile id and an
 * optional guest name.
 */
namespace DorlaLio.Domain.Entities;

public class DoublesPair
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public Guid? PlayerAId { get; set; }
    public Guid? PlayerBId { get; set; }
    public string? GuestPlayerAName { get; set; }
    public string? GuestPlayerBName { get; set; }
    public DateTime RegisteredAt { get; set; }
}
