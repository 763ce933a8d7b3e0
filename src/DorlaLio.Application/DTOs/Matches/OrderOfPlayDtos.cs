/*
 * Shapes for a knockout order of play: a start time and court for each bracket round and slot, a
 * grid of cells with match codes, courts, rows, durations and delays, and an optional pairing list
 * of group and seed positions.
 */
namespace DorlaLio.Application.DTOs.Matches;

public class KnockoutOrderOfPlayDto
{
    public string? Preset { get; set; }
    public bool AutoApplyOnBuild { get; set; }
    public bool IsAutomatic { get; set; }
    public List<KnockoutOrderOfPlaySlotDto> Slots { get; set; } = [];
    public List<OrderOfPlayCellDto> Cells { get; set; } = [];
    /// <summary>
    /// Pairing is nullable, while Slots and Cells default to empty lists.
    /// </summary>
    public List<KnockoutPairingSlotDto>? Pairing { get; set; }
    public int BracketSize { get; set; }
    /// <summary>
    /// KnockoutDate and the times held in slots and cells are strings, not DateTime, so the type
    /// does not enforce their format.
    /// </summary>
    public string? KnockoutDate { get; set; }
    public int DefaultDurationMinutes { get; set; }
}

public class KnockoutOrderOfPlaySlotDto
{
    public int BracketRound { get; set; }
    public int SlotIndex { get; set; }
    public string Time { get; set; } = string.Empty;
    public int CourtNumber { get; set; }
}

public class KnockoutPairingSlotDto
{
    public string? Kind { get; set; }
    public int Group { get; set; }
    public int? Seed { get; set; }
}

public class OrderOfPlayCellDto
{
    public int Round { get; set; }
    public int Column { get; set; }
    public string? Kind { get; set; }
    public string? MatchCode { get; set; }
    public string? ScheduledAt { get; set; }
    /// <summary>
    /// MatchId is nullable, so a cell can exist without a linked match.
    /// </summary>
    public Guid? MatchId { get; set; }
    public int Court { get; set; }
    public int Row { get; set; }
    public int DurationMinutes { get; set; }
    /// <summary>
    /// Each cell has its own DurationMinutes and DelayMinutes, next to DefaultDurationMinutes on
    /// the parent order of play.
    /// </summary>
    public int DelayMinutes { get; set; }
    public string? When { get; set; }
    public string? Time { get; set; }
    public string? EndTime { get; set; }
}
