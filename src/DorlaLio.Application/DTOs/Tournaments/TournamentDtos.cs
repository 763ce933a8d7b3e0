/*
 * Shapes for tournaments: the full tournament as returned, the create and update requests, draw
 * events, results files, and the extra page content with its groups, FAQ, hotels, steps and
 * category fees. UpdateTournamentRequest reuses every create field and adds Status. The prediction
 * results type comes from the Predictions DTOs. Apart from nullable request inputs, strings and
 * lists start empty rather than null.
 */
using DorlaLio.Application.DTOs.Predictions;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.Tournaments;

public class TournamentDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Location { get; set; } = string.Empty;
    /// <summary>
    /// Status is the TournamentStatus enum, and among the requests only the update carries it.
    /// </summary>
    public TournamentStatus Status { get; set; }
    public Guid OrganizerProfileId { get; set; }
    public string OrganizerCompanyName { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
    public List<MediaFileDto> MediaFiles { get; set; } = [];
    public string TournamentType { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int MaxParticipants { get; set; }
    public int CurrentParticipants { get; set; }
    public decimal? RegistrationFee { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string Prizes { get; set; } = string.Empty;
    public string PredictionPrizes { get; set; } = string.Empty;
    public DateTime? PredictionClosesAt { get; set; }
    /// <summary>
    /// PredictionCategories, IsExternalPrediction, PredictionCount and PredictionResults carry the
    /// prediction side of a tournament. PredictionResults is nullable.
    /// </summary>
    public List<string> PredictionCategories { get; set; } = [];
    public string FormatRules { get; set; } = string.Empty;
    public string RegistrationInfo { get; set; } = string.Empty;
    public TournamentExtrasDto? Extras { get; set; }
    public bool ShowJoinButton { get; set; }
    public bool ShowSubscribersButton { get; set; }
    public string ResultsText { get; set; } = string.Empty;
    public List<TournamentResultFileDto> ResultsFiles { get; set; } = [];
    /// <summary>
    /// HasResults is its own flag and is not computed from ResultsText or ResultsFiles in this
    /// class.
    /// </summary>
    public bool HasResults { get; set; }
    public bool IsExternalPrediction { get; set; }
    public int PredictionCount { get; set; }
    public TournamentPredictionResultsDto? PredictionResults { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool HasKnockout { get; set; }
    public int SubscriberCount { get; set; }
    public bool IsSubscribed { get; set; }
}

public class CreateTournamentRequest
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    /// <summary>
    /// EndDate is nullable here although TournamentDto always carries one. Currency, ResultsText,
    /// MediaFiles, PredictionCategories and ResultsFiles may also be omitted.
    /// </summary>
    public DateTime? EndDate { get; set; }
    public string Location { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
    public List<MediaFileDto>? MediaFiles { get; set; }
    public string TournamentType { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int MaxParticipants { get; set; }
    /// <summary>
    /// CurrentParticipants is accepted as input along with MaxParticipants, and nothing here
    /// relates the two.
    /// </summary>
    public int CurrentParticipants { get; set; }
    public decimal? RegistrationFee { get; set; }
    public string? Currency { get; set; }
    public string Prizes { get; set; } = string.Empty;
    public string PredictionPrizes { get; set; } = string.Empty;
    public DateTime? PredictionClosesAt { get; set; }
    public List<string>? PredictionCategories { get; set; }
    public string FormatRules { get; set; } = string.Empty;
    public string RegistrationInfo { get; set; } = string.Empty;
    public TournamentExtrasDto? Extras { get; set; }
    public bool ShowJoinButton { get; set; }
    public bool ShowSubscribersButton { get; set; }
    public string? ResultsText { get; set; }
    public List<TournamentResultFileDto>? ResultsFiles { get; set; }
}

public class UpdateTournamentRequest : CreateTournamentRequest
{
    /// <summary>
    /// The only field an update adds to the create fields.
    /// </summary>
    public TournamentStatus Status { get; set; }
}

/// <summary>A draw event (competition) inside a tournament.</summary>
public class TournamentEventDto
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CreateTournamentEventRequest
{
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    /// <summary>
    /// Optional on create, unlike UpdateTournamentEventRequest, where SortOrder is a required int.
    /// NameEn is optional on both requests but always a string on TournamentEventDto.
    /// </summary>
    public int? SortOrder { get; set; }
}

public class UpdateTournamentEventRequest
{
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>A results document (draw sheet, final standings...) attached to a tournament (stored as JSON in <c>ResultsFilesJson</c>).</summary>
public class TournamentResultFileDto
{
    /// <summary>
    /// Holds only a link and a display name per results file.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>Extra bilingual page content of a tournament (stored as JSON in <c>ExtrasJson</c>).</summary>
public class TournamentExtrasDto
{
    public string? PosterImageUrl { get; set; }
    public string? WhatsAppMessageAr { get; set; }
    public string? WhatsAppMessageEn { get; set; }
    public string? DirectorNameAr { get; set; }
    public string? DirectorNameEn { get; set; }
    /// <summary>
    /// Every list starts empty, so stored extras JSON that lacks a section still reads as an empty
    /// list rather than null.
    /// </summary>
    public List<TournamentCategoryGroupDto> CategoryGroups { get; set; } = [];
    public List<TournamentFaqItemDto> Faq { get; set; } = [];
    public List<TournamentHotelDto> Hotels { get; set; } = [];
    public List<TournamentStepDto> Steps { get; set; } = [];
    public List<TournamentCategoryFeeDto> CategoryFees { get; set; } = [];
}

public class TournamentCategoryGroupDto
{
    public string TitleAr { get; set; } = string.Empty;
    public string TitleEn { get; set; } = string.Empty;
    /// <summary>
    /// Ages are kept as two separate lists, one per language, and nothing here requires them to
    /// have the same length.
    /// </summary>
    public List<string> AgesAr { get; set; } = [];
    public List<string> AgesEn { get; set; } = [];
}

public class TournamentFaqItemDto
{
    public string QuestionAr { get; set; } = string.Empty;
    public string QuestionEn { get; set; } = string.Empty;
    public string AnswerAr { get; set; } = string.Empty;
    public string AnswerEn { get; set; } = string.Empty;
}

public class TournamentHotelDto
{
    public string NameAr { get; set; } = string.Empty;
    public string NameEn { get; set; } = string.Empty;
    public string? SubtitleAr { get; set; }
    public string? SubtitleEn { get; set; }
    public string? NotesAr { get; set; }
    public string? NotesEn { get; set; }
    /// <summary>
    /// Each hotel holds its own list of rooms, and each room is a pair of labels.
    /// </summary>
    public List<TournamentHotelRoomDto> Rooms { get; set; } = [];
}

public class TournamentHotelRoomDto
{
    public string LabelAr { get; set; } = string.Empty;
    public string LabelEn { get; set; } = string.Empty;
}

public class TournamentStepDto
{
    public string TitleAr { get; set; } = string.Empty;
    public string TitleEn { get; set; } = string.Empty;
    public string BodyAr { get; set; } = string.Empty;
    public string BodyEn { get; set; } = string.Empty;
}

public class TournamentCategoryFeeDto
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a category can be listed with no fee amount.
    /// </summary>
    public decimal? Fee { get; set; }
}
