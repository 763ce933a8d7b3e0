/*
 * Keeps the display settings as JSON text, with one sort mode and one layout mode each for news,
 * tournaments, players and media. Parse turns stored text into settings and runs them through
 * MergeWithDefaults, so any blank field gets its default. Serialize writes them back with the same
 * Web serializer options.
 */
using System.Text.Json;
using DorlaLio.Application.DTOs;

namespace DorlaLio.Application.Helpers;

/// <summary>Reads and writes the stored display settings; blank or unreadable values fall back to the defaults.</summary>
public static class DisplaySettingsHelper
{
    /// <summary>
    /// Defaults uses SortNewest for every sort mode and LayoutGrid for every layout mode.
    /// </summary>
    public const string SortNewest = "newest";
    public const string SortManual = "manual";
    public const string LayoutGrid = "grid";

    public static PlatformDisplaySettingsDto Defaults() => new()
    {
        NewsSortMode = SortNewest,
        NewsLayoutMode = LayoutGrid,
        TournamentsSortMode = SortNewest,
        TournamentsLayoutMode = LayoutGrid,
        PlayersSortMode = SortNewest,
        PlayersLayoutMode = LayoutGrid,
        MediaSortMode = SortNewest,
        MediaLayoutMode = LayoutGrid
    };

    public static PlatformDisplaySettingsDto Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Defaults();

        try
        {
            // A JSON literal null deserializes to null and is replaced by Defaults(), and any
            // other result still goes through MergeWithDefaults.
            return MergeWithDefaults(JsonSerializer.Deserialize<PlatformDisplaySettingsDto>(json, JsonSerializerOptions.Web) ?? Defaults());
        }
        catch (JsonException)
        {
            return Defaults();
        }
    }

    /// <summary>
    /// Builds a new instance and leaves the argument unchanged. For example, a NewsSortMode of "
    /// manual " becomes "manual", while null, "" or "   " becomes "newest".
    /// </summary>
    public static PlatformDisplaySettingsDto MergeWithDefaults(PlatformDisplaySettingsDto settings)
    {
        var d = Defaults();
        return new PlatformDisplaySettingsDto
        {
            NewsSortMode = Or(settings.NewsSortMode, d.NewsSortMode),
            NewsLayoutMode = Or(settings.NewsLayoutMode, d.NewsLayoutMode),
            TournamentsSortMode = Or(settings.TournamentsSortMode, d.TournamentsSortMode),
            TournamentsLayoutMode = Or(settings.TournamentsLayoutMode, d.TournamentsLayoutMode),
            PlayersSortMode = Or(settings.PlayersSortMode, d.PlayersSortMode),
            PlayersLayoutMode = Or(settings.PlayersLayoutMode, d.PlayersLayoutMode),
            MediaSortMode = Or(settings.MediaSortMode, d.MediaSortMode),
            MediaLayoutMode = Or(settings.MediaLayoutMode, d.MediaLayoutMode)
        };
    }

    /// <summary>
    /// Writes the settings as given, without merging, so blank values are stored and are filled in
    /// only by a later Parse.
    /// </summary>
    public static string Serialize(PlatformDisplaySettingsDto settings)
        => JsonSerializer.Serialize(settings, JsonSerializerOptions.Web);

    private static string Or(string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
