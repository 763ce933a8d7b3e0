/*
 * Declares the shop contract: catalog reads with optional category and search filters, admin
 * create, update and delete, shop settings, and the quote and order path. Every call returns its
 * payload inside ApiResponse, so callers read status and data from one wrapper.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Products;

namespace DorlaLio.Application.Interfaces;

public interface IProductService
{
    /// <summary>Catalog for storefront (published only).</summary>
    Task<ApiResponse<IEnumerable<ProductDto>>> GetPublishedAsync(string? category = null, string? search = null);

    /// <summary>All products including unpublished — for admin.</summary>
    Task<ApiResponse<IEnumerable<ProductDto>>> GetAllAsync(string? category = null, string? search = null);

    /// <summary>
    /// publishedOnly defaults to true, so a caller must pass false to load an unpublished product
    /// by id.
    /// </summary>
    Task<ApiResponse<ProductDto>> GetByIdAsync(Guid id, bool publishedOnly = true);
    Task<ApiResponse<ProductDto>> CreateAsync(CreateProductRequest request);
    Task<ApiResponse<ProductDto>> UpdateAsync(Guid id, UpdateProductRequest request);
    Task<ApiResponse<bool>> DeleteAsync(Guid id);

    Task<ApiResponse<ShopSettingsDto>> GetSettingsAsync();
    Task<ApiResponse<ShopSettingsDto>> UpdateSettingsAsync(UpdateShopSettingsRequest request);

    Task<ApiResponse<ShopQuoteDto>> QuoteAsync(ShopQuoteRequest request);
    Task<ApiResponse<ShopOrderDto>> PlaceOrderAsync(PlaceShopOrderRequest request);
    Task<ApiResponse<IEnumerable<ShopOrderDto>>> GetOrdersAsync();
}
