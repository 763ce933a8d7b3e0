/*
 * One player's recorded result in a numbered tournament match: the result label, sets won and
 * lost, the score text, notes, and which partner the player was.
 */
namespace DorlaLio.Domain.Entities;

public class LeaderboardMatch
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public int MatchNumber { get; set; }
    public Guid PlayerId { get; set; }
    public bool IsPartnerA { get; set; }
    public string PlayerResult { get; set; } = string.Empty;
    public int SetsWon { get; set; }
    public int SetsLost { get; set; }
    public string SetScore { get; set; } = string.Empty;
    public DateTime RecordedAt { get; set; }
    public string Notes { get; set; } = string.Empty;
}
