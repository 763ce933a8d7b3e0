namespace DorlaLio.Domain.Enums;

/// <summary>
/// Where an ad banner quadrant appears across the site.
/// Global*: visible on every public page;
/// Home*: home page only;
/// News*: news archive only;
/// Matches*: match archive pages only.
/// </summary>
public enum AdBannerPlacement
{
    // Global placements — every public page
    GlobalTop = 0,

    // Home page
    HomeLeaderboard = 1,
    HomeInline1 = 2,
    HomeInline2 = 3,
    HomeInline3 = 4,
    /// <summary>
    /// A global placement despite sitting under the home heading. Values follow the order they were
    /// added, not the page.
    /// </summary>
    GlobalBottom = 5,

    // News archive
    NewsTop = 6,
    NewsInline = 7,

    // Matches page
    MatchesTop = 8,

    // Tournaments page
    TournamentsTop = 9,

    // Sidebar banners
    Sidebar = 10,
    /// <summary>
    /// NewsBottom and the two Matches values below belong to their own pages, not the sidebar.
    /// </summary>
    NewsBottom = 11,
    MatchesInline = 12,
    MatchesBottom = 13,

    // Extended display placements
    TournamentsInline = 14,
    TournamentsBottom = 15,
    PlayersTop = 16,
    PlayersInline = 17,
    PlayersBottom = 18,
    PlayerDetailTop = 19,
    PlayerDetailInline = 20,
    PlayerDetailBottom = 21,
    MediaTop = 22,
    MediaInline = 23,
    MediaBottom = 24,
    ArchiveTop = 25,
    ArchiveInline = 26,
    ArchiveBottom = 27,
    CourtsTop = 28,
    CourtsInline = 29,
    CourtsBottom = 30,
    CourtBookingTop = 31,
    CourtBookingInline = 32,
    CourtBookingBottom = 33,
    PredictionsTop = 34,
    PredictionsInline = 35,
    PredictionsBottom = 36,
    PredictionsSidebar = 37,
    TournamentDetailTop = 38,
    TournamentDetailInline = 39,
    TournamentDetailBottom = 40,
    MatchDetailTop = 41,
    MatchDetailInline = 42,
    MatchDetailBottom = 43,
    NewsDetailTop = 44,
    NewsDetailInline = 45,
    NewsDetailBottom = 46,
    /// <summary>
    /// Values are explicit. EF stores enums as ints by default, so renumbering changes the meaning
    /// of existing banners.
    /// </summary>
    FestivalCelebration = 47,
}
