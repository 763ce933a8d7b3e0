/*
 * Read shapes for a match, its players and its result. A match records its place in a draw through
 * DrawStage, GroupCode, BracketRound, SlotIndex and the NextMatchId and NextSide link. Doubles
 * data is carried as team names plus one player id list per team.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.Matches;

/// <summary>
/// As a record class it compares by value across all properties, but the list properties compare by
/// reference, so two matches with identical-looking Players held in different list instances are
/// not equal.
/// </summary>
public record class MatchDto
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public string TournamentName { get; set; } = string.Empty;
    public Guid? EventId { get; set; }
    public string? EventName { get; set; }
    public Guid? CourtId { get; set; }
    public string? CourtName { get; set; }
    public string Round { get; set; } = string.Empty;
    public string DrawStage { get; set; } = string.Empty;
    public string? GroupCode { get; set; }
    public int? BracketRound { get; set; }
    public int SlotIndex { get; set; }
    /// <summary>
    /// NextMatchId and NextSide are nullable, so a match can have no onward link.
    /// </summary>
    public Guid? NextMatchId { get; set; }
    public int? NextSide { get; set; }
    public DateTime ScheduledAt { get; set; }
    public MatchStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public MatchResultDto? Result { get; set; }
    public List<MatchPlayerDto> Players { get; set; } = [];
    public bool IsDoubles { get; set; }
    public List<string>? DoublesTeamNames { get; set; }
    /// <summary>
    /// Each inner list holds the player profile ids of one team.
    /// </summary>
    public List<List<Guid>>? DoublesTeamPlayerIds { get; set; }
    public string? Side1Label { get; set; }
    public string? Side2Label { get; set; }
}

public class MatchPlayerDto
{
    public Guid Id { get; set; }
    public Guid PlayerProfileId { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public int? Seed { get; set; }
    public int Side { get; set; }
    public string? AvatarUrl { get; set; }
    /// <summary>
    /// Availability is a string that defaults to "Active"; because it is not an enum, any text can
    /// be assigned.
    /// </summary>
    public string Availability { get; set; } = "Active";
    public string? UserId { get; set; }
    /// <summary>
    /// The partner fields are nullable, so a player entry can have no partner.
    /// </summary>
    public Guid? PartnerPlayerProfileId { get; set; }
    public string? PartnerName { get; set; }
    public string? PartnerAvatarUrl { get; set; }
}

public class MatchResultDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// WinnerPlayerProfileId is nullable here, whereas RecordMatchResultRequest requires a winner.
    /// </summary>
    public Guid? WinnerPlayerProfileId { get; set; }
    public string? WinnerName { get; set; }
    public string? Score { get; set; }
    /// <summary>
    /// SetsWonSide1 and SetsWonSide2 are ints kept beside Score, which is free text; nothing here
    /// ties the counts to the score.
    /// </summary>
    public int SetsWonSide1 { get; set; }
    public int SetsWonSide2 { get; set; }
    public DateTime CompletedAt { get; set; }
}
