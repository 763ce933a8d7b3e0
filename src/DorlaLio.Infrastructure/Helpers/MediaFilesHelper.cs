using System.Text.Json;
using DorlaLio.Application.DTOs;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>The images and videos stored as JSON in the <c>MediaFilesJson</c> columns.</summary>
internal static class MediaFilesHelper
{
    /// <summary>The stored list, in order; empty or unreadable JSON gives an empty list.</summary>
    public static List<MediaFileDto> Deserialize(string? json)
    {
        // Null, empty or blank JSON means no files.
        if (string.IsNullOrWhiteSpace(json))
            return [];

        try
        {
            // Web options read camelCase names case-insensitively. JSON null gives an empty list.
            return JsonSerializer.Deserialize<List<MediaFileDto>>(json, JsonSerializerOptions.Web) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON gives an empty list instead of failing the whole read.
            return [];
        }
    }

    /// <summary>The list as stored JSON; null when there is no file with a URL.</summary>
    public static string? Serialize(this IEnumerable<MediaFileDto>? files)
    {
        // Entries without a URL are dropped, so a list holding only blank URLs is stored as null
        // rather than an empty array.
        var list = files?.Where(f => !string.IsNullOrWhiteSpace(f.Url)).ToList();
        return list is null || list.Count == 0 ? null : JsonSerializer.Serialize(list, JsonSerializerOptions.Web);
    }

    public static string? FirstImageUrl(this IEnumerable<MediaFileDto>? files) => FirstUrl(files, "image");

    public static string? FirstVideoUrl(this IEnumerable<MediaFileDto>? files) => FirstUrl(files, "video");

    /// <summary>
    /// Type matches ignore case and list order decides the winner. The result is null when files is
    /// null or nothing matches.
    /// </summary>
    private static string? FirstUrl(IEnumerable<MediaFileDto>? files, string type)
        => files?.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Url) && string.Equals(f.Type, type, StringComparison.OrdinalIgnoreCase))?.Url;
}
