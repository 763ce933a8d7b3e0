/*
 * A bulk WhatsApp send built from a template for an audience type, optionally narrowed to a role,
 * with its status and recipient count.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class WhatsAppCampaign
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid TemplateId { get; set; }
    public WhatsAppAudienceType AudienceType { get; set; }
    public string? Role { get; set; }
    public WhatsAppCampaignStatus Status { get; set; }
    public int TotalRecipients { get; set; }
    public DateTime CreatedAt { get; set; }
}
