using DorlaLio.Domain.Entities;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>The finals stage of a tournament is drawn apart from a competition's group/knockout draw, whatever its format.</summary>
internal static class MatchStageHelper
{
    /// <summary>
    /// This value is stored in Match.DrawStage and compared exactly, so letter case matters.
    /// </summary>
    public const string FinalsStage = "finals";

    public static bool IsFinalsMatch(Match match, string? eliminationFormat) => match.DrawStage == FinalsStage;

    /// <summary>
    /// Any stage set earlier on the match is overwritten.
    /// </summary>
    public static void ApplyFinalsMatchType(Match match, string? eliminationFormat) => match.DrawStage = FinalsStage;
}
