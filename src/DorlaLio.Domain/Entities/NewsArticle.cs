/*
 * A news article in a category, with a title, slug, summary and body that each have an optional
 * English copy. It also holds an optional image and video, media and link lists as JSON, and
 * publish, featured and ordering fields.
 */
namespace DorlaLio.Domain.Entities;

public class NewsArticle
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? TitleEn { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string? SummaryEn { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? ContentEn { get; set; }
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
    public string? MediaFilesJson { get; set; }
    public string? LinksJson { get; set; }
    public Guid CategoryId { get; set; }
    public NewsCategory Category { get; set; } = null!;
    public string AuthorId { get; set; } = string.Empty;
    public bool IsPublished { get; set; }
    /// <summary>
    /// PublishedAt is nullable and kept apart from IsPublished; nothing in this type keeps the two
    /// in step.
    /// </summary>
    public DateTime? PublishedAt { get; set; }
    public bool IsFeatured { get; set; }
    public int DisplaySortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
