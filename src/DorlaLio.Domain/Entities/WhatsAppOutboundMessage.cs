/*
 * One queued WhatsApp message to a user's phone, optionally part of a campaign. It holds its
 * purpose and body, a scheduled send time, its status, the actual send time and the last error.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class WhatsAppOutboundMessage
{
    public Guid Id { get; set; }
    public Guid? CampaignId { get; set; }
    public OutboundMessagePurpose Purpose { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string MessageBody { get; set; } = string.Empty;
    public WhatsAppMessageStatus Status { get; set; }
    public DateTime ScheduledSendAt { get; set; }
    public DateTime? SentAt { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAt { get; set; }
}
