/*
 * Lists message purposes; the first four match WhatsAppTemplateCategory's names and numbers.
 */
namespace DorlaLio.Domain.Enums;

public enum OutboundMessagePurpose
{
    Welcome = 0,
    Campaign = 1,
    Notification = 2,
    AdminNewRegistration = 3,
    PasswordReset = 4,
}
