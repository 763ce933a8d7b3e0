using System.Text.Json;
using DorlaLio.Application.DTOs.Tournaments;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>The extra page content of a tournament (JSON in <c>Tournament.ExtrasJson</c>).</summary>
internal static class TournamentExtrasHelper
{
    /// <summary>The stored extras, or null when nothing (or nothing readable) is stored.</summary>
    public static TournamentExtrasDto? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            // JSON null also gives null here.
            return JsonSerializer.Deserialize<TournamentExtrasDto>(json, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null extras clear the column rather than storing "null".
    /// </summary>
    public static string? Serialize(TournamentExtrasDto? extras)
        => extras is null ? null : JsonSerializer.Serialize(extras, JsonSerializerOptions.Web);
}
