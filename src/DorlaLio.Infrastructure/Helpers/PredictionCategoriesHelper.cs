using System.Text.Json;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>The competition categories open to predictions (JSON list in <c>Tournament.PredictionCategoriesJson</c>).</summary>
internal static class PredictionCategoriesHelper
{
    /// <summary>The stored categories, trimmed, without blanks or case-insensitive repeats; empty when none are stored.</summary>
    public static List<string> Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];

        try
        {
            // Default options are used here, not Web, so the stored form is a plain string array.
            // Null entries are allowed and filtered out.
            var raw = JsonSerializer.Deserialize<List<string?>>(json) ?? [];
            return raw
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON reads as no categories instead of failing.
            return [];
        }
    }

    /// <summary>The categories as stored JSON (trimmed, without blanks or repeats); null when none are given.</summary>
    public static string? Serialize(IEnumerable<string>? categories)
    {
        var list = categories?
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Nothing left after filtering clears the column instead of storing "[]".
        return list is null || list.Count == 0 ? null : JsonSerializer.Serialize(list);
    }
}
