/*
 * Site-wide display settings stored as one JSON string, with the last update time.
 */
namespace DorlaLio.Domain.Entities;

public class PlatformDisplaySettings
{
    public int Id { get; set; }
    public string SettingsJson { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
