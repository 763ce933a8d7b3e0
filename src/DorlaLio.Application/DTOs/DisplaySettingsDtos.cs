namespace DorlaLio.Application.DTOs;

/// <summary>How the public lists (news, tournaments, players, media) are sorted and laid out; stored as JSON in <c>PlatformDisplaySettings.SettingsJson</c>.</summary>
public class PlatformDisplaySettingsDto
{
    /// <summary>
    /// All modes default to empty strings, so a new instance has no mode chosen for any section.
    /// </summary>
    public string NewsSortMode { get; set; } = string.Empty;
    public string NewsLayoutMode { get; set; } = string.Empty;
    public string TournamentsSortMode { get; set; } = string.Empty;
    public string TournamentsLayoutMode { get; set; } = string.Empty;
    public string PlayersSortMode { get; set; } = string.Empty;
    public string PlayersLayoutMode { get; set; } = string.Empty;
    public string MediaSortMode { get; set; } = string.Empty;
    public string MediaLayoutMode { get; set; } = string.Empty;
}

/// <summary>
/// This is the nullable mirror of PlatformDisplaySettingsDto, so each mode can be left unset
/// independently of the others.
/// </summary>
public class UpdatePlatformDisplaySettingsRequest
{
    public string? NewsSortMode { get; set; }
    public string? NewsLayoutMode { get; set; }
    public string? TournamentsSortMode { get; set; }
    public string? TournamentsLayoutMode { get; set; }
    public string? PlayersSortMode { get; set; }
    public string? PlayersLayoutMode { get; set; }
    public string? MediaSortMode { get; set; }
    public string? MediaLayoutMode { get; set; }
}

/// <summary>One row of a section's manual order.</summary>
public class DisplayReorderItemDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public int DisplaySortOrder { get; set; }
}

/// <summary>A new manual order for a section ("news", "tournaments", "players" or "media"): the ids, first to last.</summary>
public class DisplayReorderRequest
{
    /// <summary>
    /// OrderedIds starts empty, never null. The position of each id in the list carries the new
    /// order; no sort number is sent.
    /// </summary>
    public string Section { get; set; } = string.Empty;
    public List<Guid> OrderedIds { get; set; } = [];
}
