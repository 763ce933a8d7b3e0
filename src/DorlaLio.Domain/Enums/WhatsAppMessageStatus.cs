/*
 * Lists per-message send states; Pending is the default value.
 */
namespace DorlaLio.Domain.Enums;

public enum WhatsAppMessageStatus
{
    Pending = 0,
    Sent = 1,
    Failed = 2,
    Skipped = 3,
}
