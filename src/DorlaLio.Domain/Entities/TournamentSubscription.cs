/*
 * One sign-up for a tournament by a user or a guest. It holds name and email, an optional age
 * category, competition category and team, a doubles partner given as a profile or a guest name,
 * extra JSON, a payment receipt, the fee, and the payment review status.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class TournamentSubscription
{
    public Guid Id { get; set; }
    public Guid TournamentId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public bool IsGuest { get; set; }
    public Guid? AgeCategoryId { get; set; }
    public string? CompetitionCategory { get; set; }
    public string? TeamName { get; set; }
    public Guid? PartnerPlayerProfileId { get; set; }
    public string? PartnerGuestName { get; set; }
    public string? MetadataJson { get; set; }
    public string? PaymentReceiptUrl { get; set; }
    public decimal? UnitFee { get; set; }
    public SubscriptionPaymentStatus PaymentStatus { get; set; }
    public DateTime? PaymentReviewedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
