namespace DorlaLio.Application.Products;

/// <summary>
/// Works out a product's selling price from its list price and an optional discount.
/// A discount percentage (0–100, exclusive of 0) wins over a fixed sale price, since the
/// stored sale price is derived from it; a fixed sale price counts only when it is below the list price.
/// </summary>
public static class ProductPricing
{
    /// <summary>
    /// Returns list price, optional sale price and percentage, final price, flag and badge in one
    /// value. A percentage outside (0, 100] is not rejected; resolution falls through to the fixed
    /// sale price instead. Example: price 200, 15% gives a sale price of 170.00 and a badge of 15.
    /// </summary>
    public static ProductPriceResolution Resolve(decimal price, decimal? salePrice, decimal? discountPercent)
    {
        // A free or negative list price never carries a discount. A negative price is reported as
        // a final price of 0.
        if (price <= 0)
            return new ProductPriceResolution(null, null, Math.Max(price, 0m), false, 0);

        decimal? resolvedSale = null;
        decimal? resolvedPercent = null;

        // A percentage of exactly 100 is allowed and yields a sale price and final price of 0 with
        // a badge of 100.
        if (discountPercent is > 0 and <= 100)
        {
            resolvedPercent = decimal.Round(discountPercent.Value, 2);
            resolvedSale = decimal.Round(price * (100m - resolvedPercent.Value) / 100m, 2);
        }
        else if (salePrice is { } sale && sale >= 0 && sale < price)
        {
            resolvedSale = decimal.Round(sale, 2);
        }

        // Rounding can push the sale back up to the list price. A percentage of 0.001 rounds to
        // 0.00, and a sale price of 99.999 against 100 rounds to 100.00. Both count as no
        // discount.
        if (resolvedSale is null || resolvedSale.Value >= price)
            return new ProductPriceResolution(null, null, price, false, 0);

        var finalPrice = resolvedSale.Value;
        // The badge is rounded away from zero, so 12.5 becomes 13. Example: price 80, sale 59.99
        // saves 20.01, which is 25.0125%, shown as 25.
        var badge = (int)decimal.Round((price - finalPrice) / price * 100m, 0, MidpointRounding.AwayFromZero);
        return new ProductPriceResolution(resolvedSale, resolvedPercent, finalPrice, true, badge);
    }
}

/// <param name="SalePrice">Discounted price to store and show, or null when there is no discount.</param>
/// <param name="DiscountPercent">The percentage the discount came from, or null for none / a fixed sale price.</param>
/// <param name="FinalPrice">What one unit costs.</param>
/// <param name="HasDiscount">Whether <paramref name="FinalPrice"/> is below the list price.</param>
/// <param name="BadgePercent">Whole-number saving to show on a badge ("-20%"), 0 without a discount.</param>
public readonly record struct ProductPriceResolution(
    decimal? SalePrice,
    decimal? DiscountPercent,
    decimal FinalPrice,
    bool HasDiscount,
    int BadgePercent);
