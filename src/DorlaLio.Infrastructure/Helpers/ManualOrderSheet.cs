using DorlaLio.Application.DTOs.Matches;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>The order-of-play sheet an organizer fills by hand (cells per round and column).</summary>
internal static class ManualOrderSheet
{
    /// <summary>
    /// Only cells whose Kind is exactly "match" count. The comparison is case-sensitive.
    /// </summary>
    public static bool HasAnyMatches(KnockoutOrderOfPlayDto dto) => dto.Cells.Any(c => c.Kind == "match");
}
