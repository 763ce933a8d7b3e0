/*
 * Lists booking states; Pending is 0, so it is the default value.
 */
namespace DorlaLio.Domain.Enums;

public enum BookingStatus
{
    Pending = 0,
    Confirmed = 1,
    Cancelled = 2,
    Completed = 3
}
