/*
 * A named competition within a tournament, with a sort order and an optional order-of-play sheet
 * stored as JSON.
 */
namespace DorlaLio.Domain.Entities;

public class TournamentEvent
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public string? OrderOfPlayJson { get; set; }
    public DateTime CreatedAt { get; set; }
}
