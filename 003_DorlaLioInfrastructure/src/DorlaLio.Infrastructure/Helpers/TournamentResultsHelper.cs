using System.Text.Json;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>A tournament's published results: free text plus documents (JSON in <c>Tournament.ResultsFilesJson</c>).</summary>
internal static class TournamentResultsHelper
{
    /// <summary>
    /// The stored result documents, in order. Accepts a list of objects (<c>{"url": "...", "name": "..."}</c>) or a
    /// plain list of URLs; items without a URL are dropped and a missing name falls back to the file name in the URL.
    /// </summary>
    public static List<TournamentResultFileDto> DeserializeFiles(string? json)
    {
        var list = new List<TournamentResultFileDto>();
        if (string.IsNullOrWhiteSpace(json))
            return list;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return list;

            foreach (var item in doc.RootElement.EnumerateArray())
            {
                string? url = null;
                string? name = null;
                if (item.ValueKind == JsonValueKind.String)
                {
                    url = item.GetString();
                }
                else if (item.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in item.EnumerateObject())
                    {
                        if (prop.Value.ValueKind != JsonValueKind.String)
                            continue;
                        if (string.Equals(prop.Name, "url", StringComparison.OrdinalIgnoreCase))
                            url = prop.Value.GetString();
                        else if (string.Equals(prop.Name, "name", StringComparison.OrdinalIgnoreCase))
                            name = prop.Value.GetString();
                    }
                }

                if (string.IsNullOrWhiteSpace(url))
                    continue;

                url = url.Trim();
                list.Add(new TournamentResultFileDto
                {
                    Url = url,
                    Name = string.IsNullOrWhiteSpace(name) ? FileNameOf(url) : name.Trim()
                });
            }
        }
        catch (JsonException)
        {
            return new List<TournamentResultFileDto>();
        }

        return list;
    }

    /// <summary>Whether the tournament has published results: a results text or at least one results document.</summary>
    public static bool HasResults(Tournament tournament)
        => !string.IsNullOrWhiteSpace(tournament.ResultsText)
           || DeserializeFiles(tournament.ResultsFilesJson).Count > 0;

    private static string FileNameOf(string url)
    {
        var path = url.Split('?', '#')[0].TrimEnd('/');
        var slash = path.LastIndexOf('/');
        var name = slash >= 0 ? path[(slash + 1)..] : path;
        return string.IsNullOrWhiteSpace(name) ? url : Uri.UnescapeDataString(name);
    }
}
