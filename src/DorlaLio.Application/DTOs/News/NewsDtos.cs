/*
 * News categories and articles, with the requests that create and update them.
 * CreateNewsArticleRequest extends UpdateNewsArticleRequest and adds only Slug, so create accepts
 * every update field plus an optional slug. An article can carry a single ImageUrl and VideoUrl as
 * well as a MediaFiles list and a Links list.
 */
namespace DorlaLio.Application.DTOs.News;

public class NewsCategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public class NewsArticleDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
    public List<MediaFileDto> MediaFiles { get; set; } = [];
    public List<NewsArticleLinkDto> Links { get; set; } = [];
    public Guid CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string CategoryNameEn { get; set; } = string.Empty;
    public string AuthorId { get; set; } = string.Empty;
    /// <summary>
    /// PublishedAt is nullable and kept beside the separate IsPublished and IsScheduled flags.
    /// </summary>
    public DateTime? PublishedAt { get; set; }
    public bool IsPublished { get; set; }
    public bool IsFeatured { get; set; }
    public bool IsScheduled { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>An outside link shown under a news article (stored as JSON in <c>LinksJson</c>).</summary>
public class NewsArticleLinkDto
{
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

public class CreateNewsArticleRequest : UpdateNewsArticleRequest
{
    public string? Slug { get; set; }
}

public class UpdateNewsArticleRequest
{
    /// <summary>
    /// CategoryId is nullable, while Title is a non-null string that defaults to empty, so a body
    /// with no title carries an empty title.
    /// </summary>
    public Guid? CategoryId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? Content { get; set; }
    /// <summary>
    /// MediaFiles and Links are nullable here but start as empty lists on NewsArticleDto, so a
    /// request can omit them while a read result always starts with a list.
    /// </summary>
    public List<MediaFileDto>? MediaFiles { get; set; }
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
    public List<NewsArticleLinkDto>? Links { get; set; }
    public bool IsPublished { get; set; }
    public DateTime? PublishedAt { get; set; }
}

public class CreateNewsCategoryRequest
{
    /// <summary>
    /// All three fields are nullable, whereas NewsCategoryDto holds them as non-null strings.
    /// </summary>
    public string? Name { get; set; }
    public string? Slug { get; set; }
    public string? Description { get; set; }
}
