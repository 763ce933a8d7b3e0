/*
 * Shapes for the shop: a product as returned, the create and update requests, shop-wide shipping
 * settings, a price quote for a basket, and a placed order with its lines. A basket is a list of
 * product id and quantity pairs. The same line type serves both the quote request and the order
 * request.
 */
namespace DorlaLio.Application.DTOs.Products;

public class ProductDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public string? Description { get; set; }
    public string? DescriptionEn { get; set; }
    public decimal Price { get; set; }
    public decimal? SalePrice { get; set; }
    public decimal? DiscountPercent { get; set; }
    /// <summary>
    /// FinalPrice, HasDiscount and BadgePercent have the names and types of
    /// ProductPriceResolution's fields. In ProductPricing.Resolve, a list price of 200 with
    /// DiscountPercent 20 gives a sale price of 160, FinalPrice 160, HasDiscount true and
    /// BadgePercent 20, from (200 - 160) / 200 × 100.
    /// </summary>
    public decimal FinalPrice { get; set; }
    public bool HasDiscount { get; set; }
    public int BadgePercent { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public string Category { get; set; } = string.Empty;
    public int Stock { get; set; }
    public bool IsPublished { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class CreateProductRequest
{
    public string Name { get; set; } = string.Empty;
    public string? NameEn { get; set; }
    public string? Description { get; set; }
    public string? DescriptionEn { get; set; }
    public decimal Price { get; set; }
    public decimal? SalePrice { get; set; }
    public decimal? DiscountPercent { get; set; }
    public string? Currency { get; set; }
    public string? ImageUrl { get; set; }
    public string? Category { get; set; }
    public int Stock { get; set; }
    public bool IsPublished { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// Adds nothing, so an update takes exactly the fields of a create.
/// </summary>
public class UpdateProductRequest : CreateProductRequest
{
}

public class ShopSettingsDto
{
    /// <summary>
    /// Holds two decimal amounts only. The currency is not stored here but appears on ProductDto
    /// and ShopQuoteDto.
    /// </summary>
    public decimal ShippingFee { get; set; }
    public decimal FreeShippingMinimum { get; set; }
}

public class UpdateShopSettingsRequest
{
    public decimal ShippingFee { get; set; }
    public decimal FreeShippingMinimum { get; set; }
}

public class ShopOrderLineRequest
{
    public Guid ProductId { get; set; }
    public int Quantity { get; set; }
}

public class ShopQuoteRequest
{
    public List<ShopOrderLineRequest> Items { get; set; } = [];
}

public class PlaceShopOrderRequest
{
    public string CustomerName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// City and Notes are optional. Name, phone and address start as empty strings, and Items
    /// starts as an empty list rather than null.
    /// </summary>
    public List<ShopOrderLineRequest> Items { get; set; } = [];
}

public class ShopQuoteLineDto
{
    public Guid ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Carries both UnitPrice and ListPrice, plus the product's Stock next to the requested
    /// Quantity.
    /// </summary>
    public decimal ListPrice { get; set; }
    public int Quantity { get; set; }
    public decimal LineTotal { get; set; }
    public int Stock { get; set; }
}

public class ShopQuoteDto
{
    public List<ShopQuoteLineDto> Lines { get; set; } = [];
    public decimal Subtotal { get; set; }
    public decimal ShippingFee { get; set; }
    public decimal Total { get; set; }
    public decimal FreeShippingMinimum { get; set; }
    /// <summary>
    /// AmountUntilFreeShipping and FreeShippingApplied are plain stored values beside
    /// FreeShippingMinimum, and this class computes none of them.
    /// </summary>
    public decimal AmountUntilFreeShipping { get; set; }
    public bool FreeShippingApplied { get; set; }
    public string Currency { get; set; } = string.Empty;
}

public class ShopOrderItemDto
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    /// <summary>
    /// The order line keeps ProductName and UnitPrice itself rather than only the product
    /// reference.
    /// </summary>
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public decimal LineTotal { get; set; }
}

public class ShopOrderDto
{
    public Guid Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string? City { get; set; }
    public string? Notes { get; set; }
    public decimal Subtotal { get; set; }
    public decimal ShippingFee { get; set; }
    public decimal Total { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public List<ShopOrderItemDto> Items { get; set; } = [];
}
