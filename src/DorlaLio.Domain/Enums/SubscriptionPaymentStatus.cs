/*
 * Lists payment states; None is 0 and therefore the default value.
 */
namespace DorlaLio.Domain.Enums;

public enum SubscriptionPaymentStatus
{
    None = 0,
    Pending = 1,
    Confirmed = 2,
    Rejected = 3,
}
