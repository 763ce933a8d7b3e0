// Temporary: the one member of MatchService.3.cs that TournamentService needs before MatchService comes in.
// The matches issue deletes this file when MatchService.3.cs is brought into the build.
namespace DorlaLio.Infrastructure.Services;

public partial class MatchService
{
    internal static bool IsExactFinalRound(string round)
    {
        if (string.IsNullOrWhiteSpace(round))
            return false;

        var trimmed = round.Trim();
        return trimmed.Equals("Final", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("النهائي", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("نهائي البطولة", StringComparison.OrdinalIgnoreCase)
               || trimmed.Equals("نهائي", StringComparison.OrdinalIgnoreCase);
    }
}
