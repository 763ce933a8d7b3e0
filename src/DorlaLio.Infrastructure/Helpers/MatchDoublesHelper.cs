using DorlaLio.Domain.Entities;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>
/// When Event is not loaded, only the per-side player counts decide. Players must be loaded for
/// that check to see anyone.
/// </summary>
internal static class MatchDoublesHelper
{
    /// <summary>A doubles match: its competition is a doubles one, or a side holds more than one player.</summary>
    public static bool IsDoublesMatch(Match match)
        => (match.Event != null && (CompetitionCategories.IsDoubles(match.Event.Name) || CompetitionCategories.IsDoubles(match.Event.NameEn)))
           || match.Players.GroupBy(p => p.Side).Any(g => g.Count() > 1);
}
