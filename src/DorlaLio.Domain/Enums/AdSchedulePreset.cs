namespace DorlaLio.Domain.Enums;

/// <summary>
/// Preset durations for ad scheduling.
/// </summary>
public enum AdSchedulePreset
{
    /// <summary>
    /// Zero is the default, so an unset preset reads as Custom, not a fixed duration.
    /// </summary>
    Custom = 0,
    OneDay = 1,
    OneWeek = 2,
    OneMonth = 3,
}
