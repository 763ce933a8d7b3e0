using System.Text.Json;
using DorlaLio.Application.DTOs;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>Reads the images and videos stored as JSON in the <c>MediaFilesJson</c> columns.</summary>
internal static class MediaFilesHelper
{
    private static readonly string[] VideoExtensions = [".mp4", ".webm", ".mov", ".m4v", ".avi", ".mkv", ".ogv"];

    /// <summary>
    /// The stored list, in order. Accepts a list of objects (<c>{"url": "...", "type": "image|video"}</c>)
    /// or a plain list of URLs; items without a URL are dropped and a missing type is taken from the file extension.
    /// Empty or unreadable JSON gives an empty list.
    /// </summary>
    public static List<MediaFileDto> Deserialize(string? json)
    {
        var list = new List<MediaFileDto>();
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
                string? type = null;
                if (item.ValueKind == JsonValueKind.String)
                {
                    url = item.GetString();
                }
                else if (item.ValueKind == JsonValueKind.Object)
                {
                    url = ReadString(item, "url");
                    type = ReadString(item, "type");
                }

                if (string.IsNullOrWhiteSpace(url))
                    continue;

                url = url.Trim();
                list.Add(new MediaFileDto { Url = url, Type = NormalizeType(type, url) });
            }
        }
        catch (JsonException)
        {
            return new List<MediaFileDto>();
        }

        return list;
    }

    private static string? ReadString(JsonElement obj, string name)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase)
                && prop.Value.ValueKind == JsonValueKind.String)
                return prop.Value.GetString();
        }
        return null;
    }

    private static string NormalizeType(string? type, string url)
    {
        if (!string.IsNullOrWhiteSpace(type))
            return type.Contains("video", StringComparison.OrdinalIgnoreCase) ? "video" : "image";

        var path = url.Split('?', '#')[0];
        return VideoExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) ? "video" : "image";
    }
}
