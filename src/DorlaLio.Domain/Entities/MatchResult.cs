/*
 * The outcome of a match: an optional winner profile, score text, the sets won by each side, and
 * the completion time.
 */
namespace DorlaLio.Domain.Entities;

public class MatchResult
{
    public Guid Id { get; set; }
    public Guid MatchId { get; set; }
    public Guid? WinnerPlayerProfileId { get; set; }
    public PlayerProfile? WinnerPlayerProfile { get; set; }
    public string? Score { get; set; }
    public int SetsWonSide1 { get; set; }
    public int SetsWonSide2 { get; set; }
    public DateTime CompletedAt { get; set; }
}
