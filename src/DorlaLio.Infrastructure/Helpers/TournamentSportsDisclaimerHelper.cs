/*
 * Writes and checks the JSON registration record of a subscription: who made it, for which
 * category, and which player profiles it enters.
 */
using System.Text.Json;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>The registration record kept with a subscription (JSON in <c>TournamentSubscription.MetadataJson</c>): its category and the players it enters.</summary>
internal static class TournamentSportsDisclaimerHelper
{
    private sealed record SubscriptionMetadata(string? Category, string UserId, List<Guid> PlayerProfileIds);

    /// <summary>
    /// Web options store camelCase names, which the reader below uses too.
    /// </summary>
    public static string Serialize(string? category, string userId, IEnumerable<Guid> playerProfileIds)
        => JsonSerializer.Serialize(new SubscriptionMetadata(category, userId, playerProfileIds.ToList()), JsonSerializerOptions.Web);

    /// <summary>
    /// Matches when the stored category agrees with the given one and the record was either made by
    /// this user or lists the profile. Empty, null or unreadable JSON matches nothing.
    /// </summary>
    public static bool SubscriptionTargetsProfile(string? metadataJson, string category, Guid profileId, string userId)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
            return false;

        try
        {
            var metadata = JsonSerializer.Deserialize<SubscriptionMetadata>(metadataJson, JsonSerializerOptions.Web);
            return metadata is not null
                && CompetitionCategories.NamesMatch(metadata.Category, category)
                && (metadata.UserId == userId || metadata.PlayerProfileIds.Contains(profileId));
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
