using System.Text.Json;
using DorlaLio.Application.DTOs.News;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>News article links (JSON in <c>LinksJson</c>) and publication state.</summary>
internal static class NewsArticleLinksHelper
{
    /// <summary>
    /// The stored links, in order. Accepts a list of objects (<c>{"title": "...", "url": "..."}</c>) or a plain
    /// list of URLs; items without a URL are dropped and a missing title falls back to the URL.
    /// Empty or unreadable JSON gives an empty list.
    /// </summary>
    public static List<NewsArticleLinkDto> Deserialize(string? json)
    {
        var list = new List<NewsArticleLinkDto>();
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
                string? title = null;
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
                        else if (string.Equals(prop.Name, "title", StringComparison.OrdinalIgnoreCase))
                            title = prop.Value.GetString();
                    }
                }

                if (string.IsNullOrWhiteSpace(url))
                    continue;

                url = url.Trim();
                list.Add(new NewsArticleLinkDto
                {
                    Url = url,
                    Title = string.IsNullOrWhiteSpace(title) ? url : title.Trim()
                });
            }
        }
        catch (JsonException)
        {
            return new List<NewsArticleLinkDto>();
        }

        return list;
    }

    /// <summary>Published, but with a publication time still in the future (the public list hides it until then).</summary>
    public static bool IsScheduled(NewsArticle article)
        => article.IsPublished
           && article.PublishedAt.HasValue
           && article.PublishedAt.Value > DateTime.UtcNow;
}
