/*
 * Court, booking and daily schedule shapes. A court has a base HourlyRate, optional PriceBands
 * over whole hours, and OpenHour, CloseHour and SlotMinutes. A day schedule repeats those three
 * values and lists time slots, each with its own rate and availability, plus booking details when
 * the slot is taken. Requests cover creating and updating courts, user and admin bookings, and
 * booking status changes.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.Bookings;

public class CourtPriceBandDto
{
    /// <summary>
    /// FromHour and ToHour are ints, so a band can only start or end on a whole hour.
    /// </summary>
    public int FromHour { get; set; }
    public int ToHour { get; set; }
    public decimal Rate { get; set; }
}

public class CourtDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Surface { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    /// <summary>
    /// HourlyRate sits next to PriceBands, so a court has a rate even when its band list is empty.
    /// </summary>
    public decimal HourlyRate { get; set; }
    public List<CourtPriceBandDto> PriceBands { get; set; } = [];
    public bool IsActive { get; set; }
    public string? ImageUrl { get; set; }
    public string Features { get; set; } = string.Empty;
    public List<MediaFileDto> MediaFiles { get; set; } = [];
    public int OpenHour { get; set; }
    public int CloseHour { get; set; }
    public int SlotMinutes { get; set; }
}

public class BookingDto
{
    public Guid Id { get; set; }
    public Guid CourtId { get; set; }
    public string CourtName { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string? UserFullName { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public BookingStatus Status { get; set; }
    public decimal TotalPrice { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CreateCourtRequest
{
    public string Name { get; set; } = string.Empty;
    public string Surface { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public decimal HourlyRate { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// MediaFiles and PriceBands are nullable here, whereas CourtDto starts them as empty lists, so
    /// a request can omit them entirely.
    /// </summary>
    public List<MediaFileDto>? MediaFiles { get; set; }
    public string? ImageUrl { get; set; }
    public string? Features { get; set; }
    public int OpenHour { get; set; }
    public int CloseHour { get; set; }
    public List<CourtPriceBandDto>? PriceBands { get; set; }
    public int SlotMinutes { get; set; }
}

/// <summary>
/// Declares nothing of its own, so create and update accept exactly the same fields, and any field
/// added to CreateCourtRequest appears here as well.
/// </summary>
public class UpdateCourtRequest : CreateCourtRequest
{
}

public class CreateBookingRequest
{
    public Guid CourtId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}

public class AdminCreateBookingRequest
{
    public Guid CourtId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// UserId is nullable, unlike the non-null UserId on BookingDto, so an admin booking body can
    /// omit the user; CreateBookingRequest has no user field at all.
    /// </summary>
    public string? UserId { get; set; }
    public bool ConfirmImmediately { get; set; }
}

public class BookableUserDto
{
    public string Id { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string Role { get; set; } = string.Empty;
}

public class UpdateBookingStatusRequest
{
    public BookingStatus Status { get; set; }
}

public class CourtDayScheduleDto
{
    public Guid CourtId { get; set; }
    public string CourtName { get; set; } = string.Empty;
    /// <summary>
    /// Date is a DateOnly, while each slot uses full DateTime start and end values.
    /// </summary>
    public DateOnly Date { get; set; }
    public int OpenHour { get; set; }
    public int CloseHour { get; set; }
    public int SlotMinutes { get; set; }
    public List<CourtTimeSlotDto> Slots { get; set; } = [];
    public IEnumerable<BookingDto> Bookings { get; set; } = [];
}

public class CourtTimeSlotDto
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string Label { get; set; } = string.Empty;
    /// <summary>
    /// Each slot has its own HourlyRate, so slots on the same day can carry different rates.
    /// </summary>
    public decimal HourlyRate { get; set; }
    public bool IsAvailable { get; set; }
    /// <summary>
    /// BookingId, Status and UserFullName are all nullable, so a slot can carry no booking details.
    /// </summary>
    public Guid? BookingId { get; set; }
    public BookingStatus? Status { get; set; }
    public string? UserFullName { get; set; }
}
