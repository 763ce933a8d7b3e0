/*
 * Implements the product catalogue, the shop settings and checkout on top of an Entity Framework
 * Core context. Product reads build a query, narrow it through ApplyFilters, sort it and map each
 * row to a DTO. Product writes validate the request, normalize text, category and currency, and
 * resolve pricing through ProductPricing before saving. Quotes and orders share BuildQuoteAsync,
 * which reprices the cart from the stored products and the single settings row. Placing an order
 * reruns that quote inside a transaction, records the line items and reduces stock before
 * committing. Every public method returns an ApiResponse and reports validation and lookup
 * failures as Fail messages.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Products;
using DorlaLio.Application.Interfaces;
using DorlaLio.Application.Products;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

public class ProductService : IProductService
{
    /// <summary>
    /// Every query and save in this service goes through this one context, so entities loaded by
    /// one call inside a method stay tracked for later saves in that same method.
    /// </summary>
    private readonly AppDbContext _db;

    public ProductService(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Storefront listing: only published products, ordered by SortOrder and then alphabetically by
    /// Name, so products with equal SortOrder keep a stable order.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<ProductDto>>> GetPublishedAsync(string? category = null, string? search = null)
    {
        var query = _db.Products.AsNoTracking().Where(p => p.IsPublished);
        query = ApplyFilters(query, category, search);
        var items = await query.OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToListAsync();
        return ApiResponse<IEnumerable<ProductDto>>.Ok(items.Select(p => p.ToDto()));
    }

    /// <summary>
    /// Admin listing that includes unpublished products; within equal SortOrder, the newest
    /// products come first.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<ProductDto>>> GetAllAsync(string? category = null, string? search = null)
    {
        var query = ApplyFilters(_db.Products.AsNoTracking().AsQueryable(), category, search);
        var items = await query.OrderBy(p => p.SortOrder).ThenByDescending(p => p.CreatedAt).ToListAsync();
        return ApiResponse<IEnumerable<ProductDto>>.Ok(items.Select(p => p.ToDto()));
    }

    /// <summary>
    /// An unpublished product gets the same "not found" message as a missing one when publishedOnly
    /// is true, so callers cannot tell whether a hidden product exists.
    /// </summary>
    public async Task<ApiResponse<ProductDto>> GetByIdAsync(Guid id, bool publishedOnly = true)
    {
        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id);
        if (product == null) return ApiResponse<ProductDto>.Fail("Product not found.");
        if (publishedOnly && !product.IsPublished) return ApiResponse<ProductDto>.Fail("Product not found.");
        return ApiResponse<ProductDto>.Ok(product.ToDto());
    }

    /// <summary>
    /// Validation runs before anything is built, so an invalid request never reaches the context.
    /// </summary>
    public async Task<ApiResponse<ProductDto>> CreateAsync(CreateProductRequest request)
    {
        var validation = Validate(request);
        if (validation != null) return ApiResponse<ProductDto>.Fail(validation);

        // The stored sale price and discount come from ProductPricing.Resolve rather than straight
        // from the request; Price itself is stored as sent.
        var pricing = ProductPricing.Resolve(request.Price, request.SalePrice, request.DiscountPercent);
        var now = DateTime.UtcNow;
        // Currency defaults to EGP when blank and is otherwise trimmed and upper-cased, so " usd "
        // is stored as "USD"; blank optional texts become null.
        var product = new Product
        {
            Id = Guid.NewGuid(),
            Name = request.Name.Trim(),
            NameEn = NullIfEmpty(request.NameEn),
            Description = NullIfEmpty(request.Description),
            DescriptionEn = NullIfEmpty(request.DescriptionEn),
            Price = request.Price,
            SalePrice = pricing.SalePrice,
            DiscountPercent = pricing.DiscountPercent,
            Currency = string.IsNullOrWhiteSpace(request.Currency) ? "EGP" : request.Currency.Trim().ToUpperInvariant(),
            ImageUrl = NullIfEmpty(request.ImageUrl),
            Category = NormalizeCategory(request.Category),
            Stock = request.Stock,
            IsPublished = request.IsPublished,
            SortOrder = request.SortOrder,
            CreatedAt = now,
            UpdatedAt = now,
        };

        _db.Products.Add(product);
        await _db.SaveChangesAsync();
        return ApiResponse<ProductDto>.Ok(product.ToDto(), "Product created.");
    }

    /// <summary>
    /// FindAsync returns a tracked entity, so assigning its properties and calling SaveChangesAsync
    /// is enough to update the row. CreatedAt is left unchanged.
    /// </summary>
    public async Task<ApiResponse<ProductDto>> UpdateAsync(Guid id, UpdateProductRequest request)
    {
        var product = await _db.Products.FindAsync(id);
        if (product == null) return ApiResponse<ProductDto>.Fail("Product not found.");

        // The same checks as creation run here, but only after the lookup, so an unknown id
        // reports "not found" even when the request is also invalid.
        var validation = Validate(request);
        if (validation != null) return ApiResponse<ProductDto>.Fail(validation);

        product.Name = request.Name.Trim();
        product.NameEn = NullIfEmpty(request.NameEn);
        product.Description = NullIfEmpty(request.Description);
        product.DescriptionEn = NullIfEmpty(request.DescriptionEn);
        var pricing = ProductPricing.Resolve(request.Price, request.SalePrice, request.DiscountPercent);
        product.Price = request.Price;
        product.SalePrice = pricing.SalePrice;
        product.DiscountPercent = pricing.DiscountPercent;
        product.Currency = string.IsNullOrWhiteSpace(request.Currency) ? "EGP" : request.Currency.Trim().ToUpperInvariant();
        product.ImageUrl = NullIfEmpty(request.ImageUrl);
        product.Category = NormalizeCategory(request.Category);
        product.Stock = request.Stock;
        product.IsPublished = request.IsPublished;
        product.SortOrder = request.SortOrder;
        product.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();
        return ApiResponse<ProductDto>.Ok(product.ToDto(), "Product updated.");
    }

    /// <summary>
    /// A hard delete: the row is removed, not unpublished.
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteAsync(Guid id)
    {
        var product = await _db.Products.FindAsync(id);
        if (product == null) return ApiResponse<bool>.Fail("Product not found.");
        _db.Products.Remove(product);
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true, "Product deleted.");
    }

    public async Task<ApiResponse<ShopSettingsDto>> GetSettingsAsync()
    {
        // Reading settings can write: if no settings row exists yet, EnsureSettingsAsync inserts
        // one with zero values.
        var row = await EnsureSettingsAsync();
        return ApiResponse<ShopSettingsDto>.Ok(ToSettings(row));
    }

    public async Task<ApiResponse<ShopSettingsDto>> UpdateSettingsAsync(UpdateShopSettingsRequest request)
    {
        // Zero is allowed for both values, and a FreeShippingMinimum of zero turns the
        // free-shipping rule off in BuildQuoteAsync.
        if (request.ShippingFee < 0 || request.FreeShippingMinimum < 0)
            return ApiResponse<ShopSettingsDto>.Fail("Shipping values cannot be negative.");

        var row = await EnsureSettingsAsync();
        // decimal.Round rounds midpoints to the nearest even digit, so 12.345 is stored as 12.34
        // and 12.355 as 12.36.
        row.ShippingFee = decimal.Round(request.ShippingFee, 2);
        row.FreeShippingMinimum = decimal.Round(request.FreeShippingMinimum, 2);
        row.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync();
        return ApiResponse<ShopSettingsDto>.Ok(ToSettings(row), "Shop settings saved.");
    }

    public async Task<ApiResponse<ShopQuoteDto>> QuoteAsync(ShopQuoteRequest request)
    {
        var (quote, err) = await BuildQuoteAsync(request.Items);
        if (err != null) return ApiResponse<ShopQuoteDto>.Fail(err);
        // BuildQuoteAsync returns a quote whenever it returns no error, so the null-forgiving
        // operator holds here.
        return ApiResponse<ShopQuoteDto>.Ok(quote!);
    }

    public async Task<ApiResponse<ShopOrderDto>> PlaceOrderAsync(PlaceShopOrderRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            return ApiResponse<ShopOrderDto>.Fail("Customer name is required.");
        if (string.IsNullOrWhiteSpace(request.Phone))
            return ApiResponse<ShopOrderDto>.Fail("Phone number is required.");
        if (string.IsNullOrWhiteSpace(request.Address))
            return ApiResponse<ShopOrderDto>.Fail("Delivery address is required.");

        // Disposing the transaction without a commit rolls it back, so each early return below
        // leaves stock and orders untouched.
        await using var tx = await _db.Database.BeginTransactionAsync();

        // The cart is repriced and its stock rechecked inside the transaction; prices sent by the
        // client are never used for the order.
        var (quote, err) = await BuildQuoteAsync(request.Items);
        if (err != null) return ApiResponse<ShopOrderDto>.Fail(err);

        var now = DateTime.UtcNow;
        // The order number is "TE-", the UTC date as yyMMdd, a dash, and the first four hex
        // characters of a new GUID in upper case. Payment method and status start as fixed values.
        var order = new ShopOrder
        {
            Id = Guid.NewGuid(),
            OrderNumber = "TE-" + now.ToString("yyMMdd") + "-" + Guid.NewGuid().ToString("N")[..4].ToUpperInvariant(),
            CustomerName = request.CustomerName.Trim(),
            Phone = request.Phone.Trim(),
            Address = request.Address.Trim(),
            City = string.IsNullOrWhiteSpace(request.City) ? null : request.City.Trim(),
            Notes = string.IsNullOrWhiteSpace(request.Notes) ? null : request.Notes.Trim(),
            Subtotal = quote!.Subtotal,
            ShippingFee = quote.ShippingFee,
            Total = quote.Total,
            PaymentMethod = "COD",
            Status = "Pending",
            CreatedAt = now,
        };

        foreach (var line in quote.Lines)
        {
            order.Items.Add(new ShopOrderItem
            {
                Id = Guid.NewGuid(),
                OrderId = order.Id,
                ProductId = line.ProductId,
                ProductName = line.Name,
                UnitPrice = line.UnitPrice,
                Quantity = line.Quantity,
                LineTotal = line.LineTotal,
            });

            // This product was already loaded and tracked by BuildQuoteAsync in this context, and
            // EF Core returns that same tracked instance. The stock check there ensures the
            // decrement cannot go below zero for this order's own quantities.
            var product = await _db.Products.FirstAsync(p => p.Id == line.ProductId);
            product.Stock -= line.Quantity;
            product.UpdatedAt = now;
        }

        _db.ShopOrders.Add(order);
        // One SaveChangesAsync writes the order, its items and the stock changes together, and the
        // commit then makes them durable.
        await _db.SaveChangesAsync();
        await tx.CommitAsync();

        return ApiResponse<ShopOrderDto>.Ok(ToOrder(order), "Order placed.");
    }

    public async Task<ApiResponse<IEnumerable<ShopOrderDto>>> GetOrdersAsync()
    {
        // Returns only the 100 most recent orders. Items are included because ToOrder maps
        // order.Items.
        var rows = await _db.ShopOrders
            .AsNoTracking()
            .Include(o => o.Items)
            .OrderByDescending(o => o.CreatedAt)
            .Take(100)
            .ToListAsync();
        return ApiResponse<IEnumerable<ShopOrderDto>>.Ok(rows.Select(ToOrder));
    }

    private async Task<(ShopQuoteDto? Quote, string? Error)> BuildQuoteAsync(List<ShopOrderLineRequest> items)
    {
        // Lines with zero or negative quantity are dropped, so a cart containing only such lines
        // counts as empty.
        var linesIn = (items ?? new List<ShopOrderLineRequest>()).Where(i => i.Quantity > 0).ToList();
        if (linesIn.Count == 0)
            return (null, "The cart is empty.");

        var ids = linesIn.Select(i => i.ProductId).Distinct().ToList();
        var products = await _db.Products.Where(p => ids.Contains(p.Id)).ToListAsync();
        // Comparing the number of distinct ids with the rows found catches any id that no longer
        // exists.
        if (products.Count != ids.Count)
            return (null, "One of the products is no longer available.");

        var settings = await EnsureSettingsAsync();
        var lines = new List<ShopQuoteLineDto>();

        // Duplicate lines for one product are merged: two lines of 60 become one line of 120,
        // which exceeds the 99 limit and fails.
        foreach (var group in linesIn.GroupBy(i => i.ProductId))
        {
            var product = products.First(p => p.Id == group.Key);
            if (!product.IsPublished)
                return (null, $"\"{product.Name}\" is not available.");

            var qty = group.Sum(i => i.Quantity);
            if (qty > 99)
                return (null, "Quantity is too high.");
            if (product.Stock < qty)
                return (null, $"\"{product.Name}\" does not have enough stock.");

            // Unit price is the resolved final price; the line total is rounded to two decimals,
            // so 3 × 19.995 = 59.985 becomes 59.98.
            var pricing = ProductPricing.Resolve(product.Price, product.SalePrice, product.DiscountPercent);
            lines.Add(new ShopQuoteLineDto
            {
                ProductId = product.Id,
                Name = product.Name,
                ImageUrl = product.ImageUrl,
                UnitPrice = pricing.FinalPrice,
                ListPrice = product.Price,
                Quantity = qty,
                LineTotal = decimal.Round(pricing.FinalPrice * qty, 2),
                Stock = product.Stock,
            });
        }

        var subtotal = decimal.Round(lines.Sum(l => l.LineTotal), 2);
        // With a minimum of 500, a subtotal of 420 pays the normal fee and shows 80 until free
        // shipping; a subtotal of 500 ships free. A minimum of 0 never grants free shipping.
        var freeApplied = settings.FreeShippingMinimum > 0 && subtotal >= settings.FreeShippingMinimum;
        var fee = freeApplied ? 0m : settings.ShippingFee;
        var until = settings.FreeShippingMinimum > 0 && !freeApplied
            ? decimal.Round(settings.FreeShippingMinimum - subtotal, 2)
            : 0m;

        return (new ShopQuoteDto
        {
            Lines = lines,
            Subtotal = subtotal,
            ShippingFee = fee,
            Total = decimal.Round(subtotal + fee, 2),
            FreeShippingMinimum = settings.FreeShippingMinimum,
            AmountUntilFreeShipping = until < 0 ? 0 : until,
            FreeShippingApplied = freeApplied,
            Currency = "EGP",
        }, null);
    }

    /// <summary>
    /// Settings live in a single row with Id 1; the first call creates it with a zero fee and a
    /// zero minimum and saves it immediately.
    /// </summary>
    private async Task<ShopSettings> EnsureSettingsAsync()
    {
        var row = await _db.ShopSettings.FirstOrDefaultAsync(s => s.Id == 1);
        if (row != null) return row;
        row = new ShopSettings { Id = 1, ShippingFee = 0, FreeShippingMinimum = 0, UpdatedAt = DateTime.UtcNow };
        _db.ShopSettings.Add(row);
        await _db.SaveChangesAsync();
        return row;
    }

    private static ShopSettingsDto ToSettings(ShopSettings row) => new()
    {
        ShippingFee = row.ShippingFee,
        FreeShippingMinimum = row.FreeShippingMinimum,
    };

    private static ShopOrderDto ToOrder(ShopOrder order) => new()
    {
        Id = order.Id,
        OrderNumber = order.OrderNumber,
        CustomerName = order.CustomerName,
        Phone = order.Phone,
        Address = order.Address,
        City = order.City,
        Notes = order.Notes,
        Subtotal = order.Subtotal,
        ShippingFee = order.ShippingFee,
        Total = order.Total,
        PaymentMethod = order.PaymentMethod,
        Status = order.Status,
        CreatedAt = order.CreatedAt,
        Items = order.Items.Select(i => new ShopOrderItemDto
        {
            ProductId = i.ProductId,
            ProductName = i.ProductName,
            UnitPrice = i.UnitPrice,
            Quantity = i.Quantity,
            LineTotal = i.LineTotal,
        }).ToList(),
    };

    /// <summary>
    /// The category "all", in any case, or a blank category skips the category filter. Any other
    /// value is normalized first, so an unknown category filters to "Other".
    /// </summary>
    private static IQueryable<Product> ApplyFilters(IQueryable<Product> query, string? category, string? search)
    {
        if (!string.IsNullOrWhiteSpace(category) && !category.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            var cat = NormalizeCategory(category);
            query = query.Where(p => p.Category == cat);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The search matches Name, NameEn or Description; DescriptionEn is not searched. Null
            // checks keep optional columns from matching.
            query = query.Where(p =>
                p.Name.Contains(term) ||
                (p.NameEn != null && p.NameEn.Contains(term)) ||
                (p.Description != null && p.Description.Contains(term)));
        }

        return query;
    }

    /// <summary>
    /// Returns the first failing rule's message, or null when the request passes. A null SalePrice
    /// or DiscountPercent passes, and a blank Category is accepted and later stored as "Other".
    /// </summary>
    private static string? Validate(CreateProductRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name)) return "Product name is required.";
        if (request.Price < 0) return "Price cannot be negative.";
        if (request.SalePrice is < 0) return "Sale price cannot be negative.";
        if (request.DiscountPercent is < 0 or > 100) return "Discount percent must be between 0 and 100.";
        if (request.Stock < 0) return "Stock cannot be negative.";
        if (!string.IsNullOrWhiteSpace(request.Category) && !AllowedCategories.Contains(request.Category.Trim())) return "Invalid product category.";
        return null;
    }

    /// <summary>
    /// Matching is case-insensitive, so "balls" passes validation; NormalizeCategory then stores
    /// the spelling listed here.
    /// </summary>
    private static readonly HashSet<string> AllowedCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "Balls", "Rackets", "Accessories", "Apparel", "Other",
    };

    private static string NormalizeCategory(string? category)
    {
        // A null category becomes "Other". A value is matched case-insensitively and the set's
        // spelling is returned, so " rackets " yields "Rackets"; anything unmatched falls back to
        // "Other".
        var value = (category ?? "Other").Trim();
        foreach (var c in AllowedCategories)
        {
            if (c.Equals(value, StringComparison.OrdinalIgnoreCase))
                return c;
        }

        return "Other";
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null; anything else is stored trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
