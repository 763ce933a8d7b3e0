/*
 * Runs the shop under api/Products: the product catalogue, shop settings, quotes and orders. The
 * class requires Admin, and AllowAnonymous opens published listings, single products, settings,
 * quotes and order placement to everyone. Full listings, edits, settings changes and the order
 * list stay admin-only.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.Products;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(Roles = "Admin")]
public class ProductsController : ControllerBase
{
    private readonly IProductService _productService;

    public ProductsController(IProductService productService)
    {
        _productService = productService;
    }

    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> GetPublished([FromQuery] string? category = null, [FromQuery] string? search = null)
    {
        // category and search are optional filters passed through as raw strings, and each is null
        // when omitted.
        var result = await _productService.GetPublishedAsync(category, search);
        return this.ToActionResult(result);
    }

    [HttpGet("all")]
    public async Task<IActionResult> GetAll([FromQuery] string? category = null, [FromQuery] string? search = null)
    {
        var result = await _productService.GetAllAsync(category, search);
        return this.ToActionResult(result);
    }

    [HttpGet("{id:guid}")]
    [AllowAnonymous]
    public async Task<IActionResult> GetById(Guid id)
    {
        // publishedOnly is false only for a request that carries the Admin role, so anonymous and
        // other callers cannot fetch unpublished products by id.
        var result = await _productService.GetByIdAsync(id, publishedOnly: !User.IsInRole("Admin"));
        return this.ToNotFoundResult(result);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateProductRequest request)
    {
        var result = await _productService.CreateAsync(request);
        return this.ToActionResult(result);
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateProductRequest request)
    {
        var result = await _productService.UpdateAsync(id, request);
        return this.ToActionResult(result);
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var result = await _productService.DeleteAsync(id);
        // Deletion maps failure to 404, whereas a failed Update gives 400.
        return this.ToNotFoundResult(result);
    }

    [HttpGet("settings")]
    [AllowAnonymous]
    public async Task<IActionResult> GetSettings()
    {
        var result = await _productService.GetSettingsAsync();
        return this.ToActionResult(result);
    }

    [HttpPut("settings")]
    public async Task<IActionResult> UpdateSettings([FromBody] UpdateShopSettingsRequest request)
    {
        var result = await _productService.UpdateSettingsAsync(request);
        return this.ToActionResult(result);
    }

    /// <summary>
    /// Quote and PlaceOrder are both anonymous and pass no user id, so the request body is all the
    /// service receives.
    /// </summary>
    [HttpPost("quote")]
    [AllowAnonymous]
    public async Task<IActionResult> Quote([FromBody] ShopQuoteRequest request)
    {
        var result = await _productService.QuoteAsync(request);
        return this.ToActionResult(result);
    }

    [HttpPost("orders")]
    [AllowAnonymous]
    public async Task<IActionResult> PlaceOrder([FromBody] PlaceShopOrderRequest request)
    {
        var result = await _productService.PlaceOrderAsync(request);
        return this.ToActionResult(result);
    }

    /// <summary>
    /// This shares the orders path with PlaceOrder; the HTTP verb decides which action runs, and
    /// this GET stays admin-only.
    /// </summary>
    [HttpGet("orders")]
    public async Task<IActionResult> GetOrders()
    {
        var result = await _productService.GetOrdersAsync();
        return this.ToActionResult(result);
    }
}
