namespace DorlaLio.Infrastructure.Helpers;

/// <summary>Registration divisions of a tournament (the competition category of a subscription).</summary>
internal static class TournamentRegistrationPolicy
{
    /// <summary>
    /// A null division is normalized as an empty name.
    /// </summary>
    public static string NormalizeDivision(string? division)
        => CompetitionCategories.NormalizeKey(division ?? string.Empty);
}
