using DorlaLio.Domain.Entities;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>
/// Reads only the hand-made managed draw recipe; entries from other sources are not consulted.
/// </summary>
internal static class TournamentManualService
{
    /// <summary>Player → partner of the doubles teams entered by hand in the competition's managed draw; null when there is none.</summary>
    public static IReadOnlyDictionary<Guid, Guid>? ReadSubscriptionPartnerMap(Tournament t, Guid? eventId)
    {
        // Only the competition's own recipe is read, never its finals recipe. Null eventId or no
        // recipe gives null.
        if (eventId is not Guid eid || !ManagedDrawService.TryGetRecipe(t, eid, false, out var recipe) || recipe == null)
            return null;

        // Guests and empty ids are skipped. When a player is listed twice, the first partner wins.
        return recipe.Players
            .Where(p => p.PlayerProfileId is Guid id && id != Guid.Empty && p.PartnerPlayerProfileId is Guid partner && partner != Guid.Empty)
            .GroupBy(p => p.PlayerProfileId!.Value)
            .ToDictionary(g => g.Key, g => g.First().PartnerPlayerProfileId!.Value);
    }
}
