/*
 * A shop product with a name and description (each with an optional English copy), a price with an
 * optional sale price and discount percent, currency, image, category, stock, publish flag and
 * sort order.
 */
namespace DorlaLio.Domain.Entities;

public class Product
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public string? Description { get; set; }
    public string? DescriptionEn { get; set; }
    public decimal Price { get; set; }
    public decimal? SalePrice { get; set; }
    // decimal, like the prices it is computed against in ProductPricing.Resolve.
    public decimal? DiscountPercent { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Stock is a plain int, and this type does not stop it from going below zero.
    /// </summary>
    public int Stock { get; set; }
    public bool IsPublished { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
