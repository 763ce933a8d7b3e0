using System.Text.Json;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>A tournament's published results: free text plus documents (JSON in <c>Tournament.ResultsFilesJson</c>).</summary>
internal static class TournamentResultsHelper
{
    /// <summary>The stored result documents, in order; empty or unreadable JSON gives an empty list.</summary>
    public static List<TournamentResultFileDto> DeserializeFiles(string? json)
    {
        // A null, empty or whitespace-only value means no documents were stored.
        if (string.IsNullOrWhiteSpace(json))
            return [];

        try
        {
            // A JSON null literal also gives an empty list rather than null.
            return JsonSerializer.Deserialize<List<TournamentResultFileDto>>(json, JsonSerializerOptions.Web) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON is treated as no documents, so a bad row never fails the mapping of
            // its tournament.
            return [];
        }
    }

    /// <summary>Whether the tournament has published results: a results text or at least one results document.</summary>
    public static bool HasResults(Tournament tournament)
        => !string.IsNullOrWhiteSpace(tournament.ResultsText)
           || DeserializeFiles(tournament.ResultsFilesJson).Count > 0;

    /// <summary>The documents as stored JSON; null when there is no document with a URL.</summary>
    public static string? SerializeFiles(IEnumerable<TournamentResultFileDto>? files)
    {
        // Entries without a URL are dropped, so a list of only blank entries stores null and
        // HasResults then reports false.
        var list = files?.Where(f => !string.IsNullOrWhiteSpace(f.Url)).ToList();
        return list is null || list.Count == 0 ? null : JsonSerializer.Serialize(list, JsonSerializerOptions.Web);
    }
}
