/*
 * A log row for one outgoing message on a channel, with its purpose, recipient, optional user,
 * subject and body, delivery status, last error and send time.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class OutboundMessageLog
{
    public Guid Id { get; set; }
    public OutboundMessageChannel Channel { get; set; }
    public OutboundMessagePurpose Purpose { get; set; }
    public string Recipient { get; set; } = string.Empty;
    public string RecipientName { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? Subject { get; set; }
    public string Body { get; set; } = string.Empty;
    // Used for both channels (PasswordResetService writes it for email too).
    public WhatsAppMessageStatus Status { get; set; }
    /// <summary>
    /// Optional link to the queued WhatsApp message that this log row tracks.
    /// </summary>
    public Guid? WhatsAppOutboundMessageId { get; set; }
    public string? LastError { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
