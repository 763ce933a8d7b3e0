/*
 * Settings, templates, campaigns and message logs for WhatsApp and email messaging. Each settings
 * pair has a read shape that exposes only a masked secret and an update shape whose secret may be
 * null. A campaign is launched with the same audience fields used to preview it, because
 * LaunchWhatsAppCampaignRequest extends PreviewWhatsAppAudienceRequest and adds a name and
 * template id. Sent messages appear either as WhatsApp outbound rows or as log rows tagged with a
 * channel.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.Marketing;

public class WhatsAppSettingsDto
{
    public bool IsEnabled { get; set; }
    /// <summary>
    /// ApiBaseUrl is non-null here but nullable on the update request.
    /// </summary>
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string? InstanceId { get; set; }
    /// <summary>Last characters only.</summary>
    public string? AccessTokenMasked { get; set; }
}

/// <summary>A null AccessToken keeps the stored one.</summary>
public class UpdateWhatsAppSettingsRequest
{
    /// <summary>
    /// IsEnabled is a plain bool, so every update states it, and leaving it out reads as false.
    /// </summary>
    public bool IsEnabled { get; set; }
    public string? ApiBaseUrl { get; set; }
    public string? InstanceId { get; set; }
    public string? AccessToken { get; set; }
}

public class EmailSettingsDto
{
    public bool IsEnabled { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    public bool SmtpUseSsl { get; set; }
    public string? SmtpUsername { get; set; }
    /// <summary>Last characters only.</summary>
    public string? SmtpPasswordMasked { get; set; }
    public string? FromEmail { get; set; }
    public string? FromName { get; set; }
}

/// <summary>A null SmtpPassword keeps the stored one.</summary>
public class UpdateEmailSettingsRequest
{
    public bool IsEnabled { get; set; }
    public string? SmtpHost { get; set; }
    /// <summary>
    /// SmtpPort and SmtpUseSsl are not nullable, so unlike SmtpPassword they cannot be left out to
    /// keep a stored value.
    /// </summary>
    public int SmtpPort { get; set; }
    public bool SmtpUseSsl { get; set; }
    public string? SmtpUsername { get; set; }
    public string? SmtpPassword { get; set; }
    public string? FromEmail { get; set; }
    public string? FromName { get; set; }
}

public class WhatsAppTemplateDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    /// <summary>
    /// Category uses the WhatsAppTemplateCategory enum, which is shared by the read shape and the
    /// upsert shape.
    /// </summary>
    public WhatsAppTemplateCategory Category { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>"{name}" in Body becomes the user's full name.</summary>
public class UpsertWhatsAppTemplateRequest
{
    /// <summary>
    /// One shape serves both creating and editing a template, and the body has no Id field.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public WhatsAppTemplateCategory Category { get; set; }
}

public class PreviewWhatsAppAudienceRequest
{
    /// <summary>
    /// Role and UserIds are both nullable; each applies only to its own audience type, and the
    /// other can stay null.
    /// </summary>
    public WhatsAppAudienceType AudienceType { get; set; }
    /// <summary>For ByRole.</summary>
    public UserRole? Role { get; set; }
    /// <summary>For SelectedUsers.</summary>
    public List<string>? UserIds { get; set; }
}

/// <summary>
/// Inherits AudienceType, Role and UserIds, so a launch names its audience exactly the way a
/// preview does.
/// </summary>
public class LaunchWhatsAppCampaignRequest : PreviewWhatsAppAudienceRequest
{
    /// <summary>
    /// Name is nullable, while TemplateId is a plain Guid that every body carries.
    /// </summary>
    public string? Name { get; set; }
    public Guid TemplateId { get; set; }
}

public class WhatsAppCampaignDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid TemplateId { get; set; }
    public WhatsAppAudienceType AudienceType { get; set; }
    /// <summary>
    /// Role is a string here, while the audience requests use the UserRole enum.
    /// </summary>
    public string? Role { get; set; }
    public WhatsAppCampaignStatus Status { get; set; }
    /// <summary>
    /// TotalRecipients, SentCount and FailedCount are separate counters; this shape does not derive
    /// any one of them from the others.
    /// </summary>
    public int TotalRecipients { get; set; }
    public int SentCount { get; set; }
    public int FailedCount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class WhatsAppOutboundMessageDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// CampaignId is nullable, so a message can exist without a campaign; Purpose is recorded
    /// separately.
    /// </summary>
    public Guid? CampaignId { get; set; }
    public OutboundMessagePurpose Purpose { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string MessageBody { get; set; } = string.Empty;
    public WhatsAppMessageStatus Status { get; set; }
    /// <summary>
    /// ScheduledSendAt is required while SentAt is nullable, so a message has a planned time before
    /// it has a send time.
    /// </summary>
    public DateTime ScheduledSendAt { get; set; }
    public DateTime? SentAt { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class OutboundMessageLogDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Channel tags each row, so one log shape covers more than one channel; Recipient is a plain
    /// string rather than a typed phone number or email.
    /// </summary>
    public OutboundMessageChannel Channel { get; set; }
    public OutboundMessagePurpose Purpose { get; set; }
    public string Recipient { get; set; } = string.Empty;
    public string RecipientName { get; set; } = string.Empty;
    public string? UserId { get; set; }
    public string? Subject { get; set; }
    public string Body { get; set; } = string.Empty;
    public WhatsAppMessageStatus Status { get; set; }
    public string? LastError { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
