/*
 * Lists reset channels; numbering is the reverse of OutboundMessageChannel.
 */
namespace DorlaLio.Domain.Enums;

public enum PasswordResetChannel
{
    Email = 0,
    WhatsApp = 1,
}
