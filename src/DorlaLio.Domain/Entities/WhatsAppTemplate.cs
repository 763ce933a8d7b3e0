/*
 * A named WhatsApp message body in a template category, which campaigns refer to through
 * TemplateId.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class WhatsAppTemplate
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public WhatsAppTemplateCategory Category { get; set; }
    public DateTime CreatedAt { get; set; }
}
