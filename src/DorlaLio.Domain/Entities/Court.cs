/*
 * A bookable court with a name and location (each with an optional English copy), an hourly rate,
 * optional JSON price bands and media, and daily opening hours divided into slots.
 */
namespace DorlaLio.Domain.Entities;

public class Court
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    // Court number used by the order-of-play sheets (MatchService).
    public int Number { get; set; }
    public string Surface { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string? LocationEn { get; set; }
    public decimal HourlyRate { get; set; }
    public string? PriceBandsJson { get; set; }
    public bool IsActive { get; set; }
    public string? ImageUrl { get; set; }
    public string? Features { get; set; }
    public string? FeaturesEn { get; set; }
    public string? MediaFilesJson { get; set; }
    /// <summary>
    /// Nothing in this type checks that OpenHour comes before CloseHour or that SlotMinutes is
    /// above zero.
    /// </summary>
    public int OpenHour { get; set; }
    public int CloseHour { get; set; }
    public int SlotMinutes { get; set; }
}
