/*
 * Lists campaign states; Draft is 0 and therefore the default value.
 */
namespace DorlaLio.Domain.Enums;

public enum WhatsAppCampaignStatus
{
    Draft = 0,
    Running = 1,
    Paused = 2,
    Completed = 3,
    Cancelled = 4,
}
