using System.Text.Json;
using DorlaLio.Application.DTOs;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>The images and videos stored as JSON in the <c>MediaFilesJson</c> columns.</summary>
internal static class MediaFilesHelper
{
    /// <summary>The stored list, in order; empty or unreadable JSON gives an empty list.</summary>
    public static List<MediaFileDto> Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return [];

        try
        {
            return JsonSerializer.Deserialize<List<MediaFileDto>>(json, JsonSerializerOptions.Web) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
