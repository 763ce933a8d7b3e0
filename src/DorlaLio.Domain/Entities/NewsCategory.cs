/*
 * A news category with a name, slug and description, each text having an optional English copy.
 */
namespace DorlaLio.Domain.Entities;

public class NewsCategory
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? DescriptionEn { get; set; }
}
