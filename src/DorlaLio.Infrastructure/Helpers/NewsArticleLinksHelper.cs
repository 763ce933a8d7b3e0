using System.Text.Json;
using DorlaLio.Application.DTOs.News;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>News article links (JSON in <c>LinksJson</c>) and publication state.</summary>
internal static class NewsArticleLinksHelper
{
    /// <summary>The stored links, in order; empty or unreadable JSON gives an empty list.</summary>
    public static List<NewsArticleLinkDto> Deserialize(string? json)
    {
        // Null, empty or blank JSON means no links.
        if (string.IsNullOrWhiteSpace(json))
            return [];

        try
        {
            // Web options read camelCase names case-insensitively. JSON null gives an empty list.
            return JsonSerializer.Deserialize<List<NewsArticleLinkDto>>(json, JsonSerializerOptions.Web) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON gives an empty list instead of failing the article read.
            return [];
        }
    }

    /// <summary>The links as stored JSON; null when there is no link with a URL.</summary>
    public static string? Serialize(IEnumerable<NewsArticleLinkDto>? links)
    {
        // Links without a URL are dropped. If none remain, the column is stored as null rather
        // than an empty array.
        var list = links?.Where(l => !string.IsNullOrWhiteSpace(l.Url)).ToList();
        return list is null || list.Count == 0 ? null : JsonSerializer.Serialize(list, JsonSerializerOptions.Web);
    }

    /// <summary>Published and its publication time (if any) has come.</summary>
    public static bool IsPubliclyVisible(NewsArticle article)
        => article.IsPublished && !IsScheduled(article);

    /// <summary>Published, but with a publication time still in the future (the public list hides it until then).</summary>
    public static bool IsScheduled(NewsArticle article)
        => article.IsPublished
           && article.PublishedAt.HasValue
           && article.PublishedAt.Value > DateTime.UtcNow;
}
