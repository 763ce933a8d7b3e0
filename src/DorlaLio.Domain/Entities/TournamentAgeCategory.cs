/*
 * An age and gender band within a tournament: optional minimum and maximum age, a target gender, a
 * player cap, a match-eligibility flag and a sort order.
 */
namespace DorlaLio.Domain.Entities;

public class TournamentAgeCategory
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public int? MinAge { get; set; }
    public int? MaxAge { get; set; }
    public string? TargetGender { get; set; }
    public int MaxPlayers { get; set; }
    public bool IsMatchEligible { get; set; }
    public int SortOrder { get; set; }
}
