using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.Bookings;

public class CourtPriceBandDto
{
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
