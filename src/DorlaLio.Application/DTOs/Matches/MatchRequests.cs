/*
 * Request bodies for editing matches and managing draws: creating, updating and scoring matches,
 * live score updates, generating and filling a draw, swapping or placing slots, replacing a player
 * across a tournament, setting availability, and scheduling a draw group. Draw entries use
 * DrawPlayerRequest, which can name a profile, a guest, a club position and a partner.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.Matches;

public class CreateMatchRequest
{
    public Guid TournamentId { get; set; }
    public Guid? CourtId { get; set; }
    public string Round { get; set; } = string.Empty;
    public DateTime ScheduledAt { get; set; }
    /// <summary>
    /// Players defaults to an empty list, so a request built without players holds no players
    /// rather than null.
    /// </summary>
    public List<CreateMatchPlayerRequest> Players { get; set; } = [];
}

public class CreateMatchPlayerRequest
{
    public Guid PlayerProfileId { get; set; }
    public int? Seed { get; set; }
    public int Side { get; set; }
}

public class UpdateMatchRequest
{
    public Guid? CourtId { get; set; }
    public string Round { get; set; } = string.Empty;
    public DateTime ScheduledAt { get; set; }
    public MatchStatus Status { get; set; }
}

public class RecordMatchResultRequest
{
    /// <summary>
    /// WinnerPlayerProfileId is a required Guid, so a recorded result always names a winner.
    /// </summary>
    public Guid WinnerPlayerProfileId { get; set; }
    public string? Score { get; set; }
    public int SetsWonSide1 { get; set; }
    public int SetsWonSide2 { get; set; }
}

public class LiveScoreUpdateRequest
{
    public string? Score { get; set; }
    /// <summary>
    /// Status is required while Score is nullable, so a live update can change the status without
    /// sending a score.
    /// </summary>
    public MatchStatus Status { get; set; }
}

public class GenerateDrawRequest
{
    /// <summary>
    /// Type and ByeMode are free strings rather than enums; ShuffleSeed is nullable, so leaving it
    /// out differs from sending any number.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public Guid? EventId { get; set; }
    public bool ScheduleAllStages { get; set; }
    public bool ReplaceExisting { get; set; }
    /// <summary>
    /// Players is nullable, so a null list and an empty list are distinct values.
    /// </summary>
    public List<DrawPlayerRequest>? Players { get; set; }
    public bool UseByes { get; set; }
    public int NumberOfByes { get; set; }
    public string? ByeMode { get; set; }
    public int? ShuffleSeed { get; set; }
}

public class DrawPlayerRequest
{
    /// <summary>
    /// Every field is optional: an entry can carry a PlayerProfileId, a GuestName or both, and a
    /// partner can be given the same way.
    /// </summary>
    public Guid? PlayerProfileId { get; set; }
    public string? GuestName { get; set; }
    public string? ClubName { get; set; }
    public int? PositionInClub { get; set; }
    public Guid? PartnerPlayerProfileId { get; set; }
    public string? PartnerGuestName { get; set; }
}

public class EnrollDrawPlayersRequest
{
    public Guid EventId { get; set; }
    public List<DrawPlayerRequest>? Players { get; set; }
}

public class SwapDrawSlotsRequest
{
    /// <summary>
    /// Each end of the swap is a match id paired with a side number.
    /// </summary>
    public Guid FromMatchId { get; set; }
    public Guid ToMatchId { get; set; }
    public int FromSide { get; set; }
    public int ToSide { get; set; }
}

public class PlaceDrawSlotRequest
{
    public Guid MatchId { get; set; }
    public int Side { get; set; }
    /// <summary>
    /// Clear and IsBye are separate flags beside an optional player and seed, so one body shape can
    /// express emptying a slot, marking a bye or placing a player.
    /// </summary>
    public bool Clear { get; set; }
    public bool IsBye { get; set; }
    public Guid? PlayerProfileId { get; set; }
    public int? Seed { get; set; }
}

public class ReplacePlayerInTournamentRequest
{
    public Guid FromPlayerProfileId { get; set; }
    public Guid ToPlayerProfileId { get; set; }
    /// <summary>
    /// EventId is nullable, so a replacement body can omit the event.
    /// </summary>
    public Guid? EventId { get; set; }
}

public class SetAvailabilityRequest
{
    public Guid PlayerProfileId { get; set; }
    /// <summary>
    /// Availability is free text, matching the string Availability on MatchPlayerDto.
    /// </summary>
    public string? Availability { get; set; }
}

public class DrawGroupScheduleRequest
{
    /// <summary>
    /// ScheduledAt and CourtId are both nullable, so a body can set either one alone.
    /// </summary>
    public int GroupNumber { get; set; }
    public DateTime? ScheduledAt { get; set; }
    public Guid? CourtId { get; set; }
}
