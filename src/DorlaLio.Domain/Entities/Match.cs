/*
 * A scheduled match in a tournament, optionally tied to an event and a court. It records the
 * match's place in the draw (stage, group, bracket round, slot) and links to the matches that feed
 * it and the one it feeds.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class Match
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public Tournament Tournament { get; set; } = null!;
    public Guid? EventId { get; set; }
    public TournamentEvent? Event { get; set; }
    public Guid? CourtId { get; set; }
    public Court? Court { get; set; }
    public string Round { get; set; } = string.Empty;
    public string? DrawStage { get; set; }
    public string? GroupCode { get; set; }
    public int? BracketRound { get; set; }
    public int SlotIndex { get; set; }
    /// <summary>
    /// NextMatchId and NextSide name the match and side the winner moves to; BracketGenerator
    /// follows them to carry a bye winner forward through MatchService.AddSide.
    /// </summary>
    public Guid? NextMatchId { get; set; }
    public int? NextSide { get; set; }
    public Guid? Slot1FromMatchId { get; set; }
    public Guid? Slot2FromMatchId { get; set; }
    public Guid? WinnerSourceMatchId { get; set; }
    public Guid? TeamParticipationMatchId { get; set; }
    public string CodeMatch { get; set; } = string.Empty;
    public int MatchNumber { get; set; }
    public string? Side1Label { get; set; }
    public string? Side2Label { get; set; }
    public DateTime ScheduledAt { get; set; }
    public DateTime? StartTime { get; set; }
    public MatchStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// One-to-one with MatchResult through MatchResult.MatchId, as mapped in AppDbContext.
    /// </summary>
    public MatchResult? Result { get; set; }
    public ICollection<MatchPlayer> Players { get; set; } = new List<MatchPlayer>();
}
