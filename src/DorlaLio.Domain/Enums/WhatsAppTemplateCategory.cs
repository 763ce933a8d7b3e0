namespace DorlaLio.Domain.Enums;

/// <summary>Logical category used for auto-trigger rules and admin filtering.</summary>
public enum WhatsAppTemplateCategory
{
    Welcome = 0,
    Campaign = 1,
    Notification = 2,
    /// <summary>
    /// Values 0–3 equal those of OutboundMessagePurpose; there is no PasswordReset category.
    /// </summary>
    AdminNewRegistration = 3,
}
