/*
 * Shapes for tournament subscriptions: who is subscribed and in which category, age categories
 * with their limits, the join request with per-category entries and an optional payment receipt,
 * payment review, and merging a guest partner into a user.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.Tournaments;

/// <summary>
/// Every positional parameter has a default, so callers can name just the fields they have.
/// SubscribedAt defaults to DateTime.MinValue and PaymentStatus to SubscriptionPaymentStatus.None.
/// As a record, two instances with equal fields compare equal.
/// </summary>
public record TournamentSubscriberDto(
    Guid? PlayerProfileId = null,
    string UserId = "",
    string FullNameAr = "",
    string? AvatarUrl = null,
    string? Country = null,
    Guid? AgeCategoryId = null,
    string? AgeCategoryName = null,
    string? DrawType = null,
    string? CompetitionCategory = null,
    string? TeamName = null,
    Guid? PartnerPlayerProfileId = null,
    string? PartnerName = null,
    string? PartnerAvatarUrl = null,
    bool? PartnerIsGuest = null,
    string? TournamentTeamPlayingIn = null,
    string? PaymentReceiptUrl = null,
    decimal? UnitFee = null,
    SubscriptionPaymentStatus PaymentStatus = SubscriptionPaymentStatus.None,
    DateTime? PaymentReviewedAt = null,
    string? PaymentReviewerName = null,
    DateTime SubscribedAt = default,
    bool IsEliminated = false,
    bool IsGuest = false);

public class TournamentAgeCategoryDto
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public int? MinAge { get; set; }
    public int? MaxAge { get; set; }
    public string? TargetGender { get; set; }
    public int MaxPlayers { get; set; }
    public int CurrentPlayers { get; set; }
    public int Completeness { get; set; }
    public int SortOrder { get; set; }
    public bool IsMatchEligible { get; set; }
    /// <summary>
    /// CanJoin is nullable, so it can be left unset, and CannotJoinReason is optional text beside
    /// it.
    /// </summary>
    public bool? CanJoin { get; set; }
    public string? CannotJoinReason { get; set; }
}

public class UpsertTournamentAgeCategoryRequest
{
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public int? MinAge { get; set; }
    public int? MaxAge { get; set; }
    public string? TargetGender { get; set; }
    public int MaxPlayers { get; set; }
    public int SortOrder { get; set; }
    public bool IsMatchEligible { get; set; }
}

public class TournamentSubscriptionResultDto
{
    public bool IsSubscribed { get; set; }
    public int SubscriberCount { get; set; }
}

public class SubscribeToTournamentRequest
{
    /// <summary>
    /// Entries is nullable. Each entry names a competition category and, optionally, a team, a
    /// partner profile id or a guest partner name.
    /// </summary>
    public List<SubscribeCompetitionEntryRequest>? Entries { get; set; }
    public string? PaymentReceiptUrl { get; set; }
}

public class SubscribeCompetitionEntryRequest
{
    public string CompetitionCategory { get; set; } = string.Empty;
    public string? TeamName { get; set; }
    public Guid? PartnerPlayerProfileId { get; set; }
    public string? PartnerGuestName { get; set; }
}

public class UpdateSubscriptionPaymentStatusRequest
{
    /// <summary>
    /// A plain string, not the SubscriptionPaymentStatus enum used on TournamentSubscriberDto.
    /// </summary>
    public string Status { get; set; } = string.Empty;
}

public class MergeGuestPartnerRequest
{
    public string? GuestName { get; set; }
    public string? TargetUserId { get; set; }
}

public class MergeTargetDto
{
    public string UserId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
}
