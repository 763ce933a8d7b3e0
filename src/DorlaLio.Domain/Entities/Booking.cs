/*
 * A court booking: one user's reservation of a court between a start and an end time, with its
 * status, total price and creation time.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class Booking
{
    public Guid Id { get; set; }
    public Guid CourtId { get; set; }
    public Court Court { get; set; } = null!;
    public string UserId { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public BookingStatus Status { get; set; }
    public decimal TotalPrice { get; set; }
    public DateTime CreatedAt { get; set; }
}
