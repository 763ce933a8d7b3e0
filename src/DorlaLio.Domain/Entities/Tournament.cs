/*
 * A tournament with descriptive text, dates, location, status and organizer, entry limits and fee,
 * prize and rules text, prediction settings and winners, results, and draw settings.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class Tournament
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public string Description { get; set; } = string.Empty;
    public string? DescriptionEn { get; set; }
    /// <summary>
    /// BracketGenerator schedules a draw from StartDate and falls back to the current UTC time when
    /// StartDate is left at its default.
    /// </summary>
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Location { get; set; } = string.Empty;
    public string? LocationEn { get; set; }
    public TournamentStatus Status { get; set; }
    /// <summary>
    /// OrganizerProfileId is required, so each tournament belongs to exactly one organizer profile.
    /// </summary>
    public Guid OrganizerProfileId { get; set; }
    public OrganizerProfile OrganizerProfile { get; set; } = null!;
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
    public string? MediaFilesJson { get; set; }
    public string TournamentType { get; set; } = string.Empty;
    public string? TournamentTypeEn { get; set; }
    public string Category { get; set; } = string.Empty;
    public string? CategoryEn { get; set; }
    public int MaxParticipants { get; set; }
    /// <summary>
    /// CurrentParticipants is a stored counter beside MaxParticipants; this type does not keep it
    /// at or below the limit.
    /// </summary>
    public int CurrentParticipants { get; set; }
    public decimal? RegistrationFee { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Prizes { get; set; } = string.Empty;
    public string? PrizesEn { get; set; }
    public string PredictionPrizes { get; set; } = string.Empty;
    public string? PredictionPrizesEn { get; set; }
    public DateTime? PredictionClosesAt { get; set; }
    /// <summary>
    /// PredictionCategoriesJson, like the other Json-suffixed fields here, is free JSON text whose
    /// shape this type does not define or check.
    /// </summary>
    public string? PredictionCategoriesJson { get; set; }
    public string FormatRules { get; set; } = string.Empty;
    public string? FormatRulesEn { get; set; }
    public string RegistrationInfo { get; set; } = string.Empty;
    public string? RegistrationInfoEn { get; set; }
    public string? ExtrasJson { get; set; }
    public bool ShowJoinButton { get; set; }
    public bool ShowSubscribersButton { get; set; }
    public string ResultsText { get; set; } = string.Empty;
    public string? ResultsFilesJson { get; set; }
    public bool IsExternalPrediction { get; set; }
    public Guid? PredictionChampionPlayerProfileId { get; set; }
    public string? PredictionWinnersJson { get; set; }
    public DateTime? PredictionWinnersRecordedAt { get; set; }
    public int DisplaySortOrder { get; set; }
    public Guid? ActiveEventId { get; set; }
    /// <summary>
    /// BracketGenerator takes its draw type as a separate string argument; it does not read this
    /// field itself.
    /// </summary>
    public string? EliminationFormat { get; set; }
    // Managed draw recipes per competition (ManagedDrawService).
    public string? ManagedDrawJson { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
