/*
 * Lists outbound message channels: WhatsApp is 0, Email is 1.
 */
namespace DorlaLio.Domain.Enums;

public enum OutboundMessageChannel
{
    WhatsApp = 0,
    Email = 1,
}
