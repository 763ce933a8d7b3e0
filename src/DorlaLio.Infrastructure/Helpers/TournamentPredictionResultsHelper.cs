using System.Text.Json;
using DorlaLio.Application.DTOs.Predictions;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>
/// The recorded outcome of a tournament's predictions, kept as a snapshot in <c>Tournament.PredictionWinnersJson</c>
/// (written by PredictionService when it finalises the predictions).
/// </summary>
internal static class TournamentPredictionResultsHelper
{
    /// <summary>
    /// Serialize and ToDto share these options so stored names round-trip: written camelCase, read
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>The stored results, or null when none have been recorded (or the JSON cannot be read).</summary>
    public static TournamentPredictionResultsDto? ToDto(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            // JSON null gives a null snapshot and thus no results.
            var snapshot = JsonSerializer.Deserialize<TournamentPredictionResultsSnapshot>(json, JsonOpts);
            return snapshot is null ? null : ToDto(snapshot);
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as no recorded results rather than an error.
            return null;
        }
    }

    /// <summary>
    /// This must use the same JsonOpts as reading, or stored names would no longer match.
    /// </summary>
    public static string Serialize(TournamentPredictionResultsSnapshot snapshot)
        => JsonSerializer.Serialize(snapshot, JsonOpts);

    public static TournamentPredictionResultsDto ToDto(TournamentPredictionResultsSnapshot snapshot) => new()
    {
        ChampionPlayerProfileId = snapshot.ChampionPlayerProfileId,
        ChampionName = snapshot.ChampionName,
        TotalPredictions = snapshot.TotalPredictions,
        CorrectCount = snapshot.CorrectCount,
        RecordedAt = snapshot.RecordedAt,
        Winners = (snapshot.Winners ?? [])
            .Select(w => new TournamentPredictionWinnerDto
            {
                UserId = w.UserId,
                FullName = w.FullName,
                Category = w.Category,
                PredictedPlayerProfileId = w.PredictedPlayerProfileId,
                PredictedPlayerName = w.PredictedPlayerName,
                PointsEarned = w.PointsEarned
            })
            .ToList()
    };
}

/// <summary>The stored form of a tournament's prediction results.</summary>
internal sealed class TournamentPredictionResultsSnapshot
{
    public Guid? ChampionPlayerProfileId { get; set; }
    public string? ChampionName { get; set; }
    public int TotalPredictions { get; set; }
    public int CorrectCount { get; set; }
    public DateTime RecordedAt { get; set; }
    /// <summary>
    /// An explicit null in JSON replaces this empty default.
    /// </summary>
    public List<TournamentPredictionWinnerRecord> Winners { get; set; } = [];
}

/// <summary>One user whose prediction was right, as stored in the snapshot.</summary>
internal sealed class TournamentPredictionWinnerRecord
{
    public string UserId { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// A missing value in JSON leaves Guid.Empty.
    /// </summary>
    public Guid PredictedPlayerProfileId { get; set; }
    public string PredictedPlayerName { get; set; } = string.Empty;
    public int PointsEarned { get; set; }
}
