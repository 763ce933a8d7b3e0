/*
 * Exercises the product catalog, quote, order and shop-settings endpoints over HTTP through a
 * client built from the shared factory. Each test signs in as admin, creates its own products with
 * names carrying a test-specific prefix, then sends anonymous and admin requests and asserts on
 * status codes, error messages and JSON fields. The class fixture shares one application and
 * database across tests. Searches and lookups therefore filter by those prefixes or by the
 * returned ids instead of assuming an empty catalog.
 */
using System.Net;
using System.Text.Json;

namespace DorlaLio.Tests;

public class ShopTests : IClassFixture<DorlaLioFactory>
{
    /// <summary>
    /// Built once per test instance from the shared factory, so every test in the class reaches the
    /// same running application and data store.
    /// </summary>
    private readonly HttpClient _client;

    public ShopTests(DorlaLioFactory factory)
    {
        _client = factory.CreateClient();
    }

    /// <summary>
    /// Posts the product as the given admin token and fails the test unless the answer is 200. The
    /// new product's id is read from the payload so later requests can refer to it.
    /// </summary>
    private async Task<Guid> CreateProduct(string admin, object body)
    {
        var response = await _client.Send(HttpMethod.Post, "/api/products", admin, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await Data(response)).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Sorts the names so the assertions don't depend on the order the server lists products in.
    /// </summary>
    private static string[] Names(JsonElement products)
        => products.EnumerateArray().Select(p => p.GetProperty("name").GetString()!).Order().ToArray();

    [Fact]
    public async Task Admin_AddsProducts_Anyone_QuotesAndOrders_AdminListsTheOrder()
    {
        var admin = await _client.AdminToken();
        var balls = await CreateProduct(admin, new { name = "Order Balls", price = 100, category = "Balls", stock = 10, isPublished = true });
        // A whitespace-only name must be refused with 400 and the name-required message, so blank
        // names count as missing.
        var noName = await _client.Send(HttpMethod.Post, "/api/products", admin, new { name = " ", price = 5 });
        // No token is passed, so product creation must be refused with 401.
        var anonymousCreate = await _client.Send(HttpMethod.Post, "/api/products", body: new { name = "X", price = 5 });
        var lines = new[] { new { productId = balls, quantity = 2 } };

        // The quote is asked for anonymously with exactly the lines that are then ordered, so its
        // total can be compared with the stored order's total.
        var quote = await Data(await _client.Send(HttpMethod.Post, "/api/products/quote", body: new { items = lines }));
        // A freshly generated Guid matches no product, so the quote must fail with 400 and the
        // no-longer-available message.
        var unknown = await _client.Send(HttpMethod.Post, "/api/products/quote", body: new { items = new[] { new { productId = Guid.NewGuid(), quantity = 1 } } });
        var placed = await _client.Send(HttpMethod.Post, "/api/products/orders", body: new { customerName = "Mona Ali", phone = "+201000000001", address = "12 Nile St", items = lines });
        // This body has no customerName, so the order must be refused with 400.
        var noCustomer = await _client.Send(HttpMethod.Post, "/api/products/orders", body: new { phone = "1", address = "a", items = lines });
        var orders = await Data(await _client.Send(HttpMethod.Get, "/api/products/orders", admin));
        var anonymousOrders = await _client.Send(HttpMethod.Get, "/api/products/orders");

        Assert.Equal(HttpStatusCode.BadRequest, noName.StatusCode);
        Assert.Equal("Product name is required.", (await Body(noName)).GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymousCreate.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("One of the products is no longer available.", (await Body(unknown)).GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.OK, placed.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, noCustomer.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymousOrders.StatusCode);
        // Single fails on zero or several matches, so the customer name must be unique among all
        // orders in the shared database.
        var order = orders.EnumerateArray().Single(o => o.GetProperty("customerName").GetString() == "Mona Ali");
        Assert.Equal(quote.GetProperty("total").GetDecimal(), order.GetProperty("total").GetDecimal());
        Assert.Equal("Pending", order.GetProperty("status").GetString());
        var item = Assert.Single(order.GetProperty("items").EnumerateArray());
        Assert.Equal(2, item.GetProperty("quantity").GetInt32());
        var stock = await Data(await _client.Send(HttpMethod.Get, $"/api/products/{balls}"));
        // Stock started at 10 and the placed order took 2, leaving 8. If the rejected order
        // without a customer had also taken stock, this would read 6.
        Assert.Equal(8, stock.GetProperty("stock").GetInt32());
    }

    [Fact]
    public async Task Catalog_ShowsOnlyPublished_ToAnyoneButTheAdmin()
    {
        var admin = await _client.AdminToken();
        await CreateProduct(admin, new { name = "Cat Racket", price = 900, category = "Rackets", stock = 3, isPublished = true });
        await CreateProduct(admin, new { name = "Cat Cap", price = 80, category = "Apparel", stock = 3, isPublished = true });
        var hidden = await CreateProduct(admin, new { name = "Cat Hidden", price = 10, category = "Rackets", stock = 3, isPublished = false });

        var shop = await Data(await _client.Send(HttpMethod.Get, "/api/products?search=Cat"));
        // The category is sent in lower case while the product was created under "Rackets", so the
        // filter is expected to match regardless of case.
        var rackets = await Data(await _client.Send(HttpMethod.Get, "/api/products?category=rackets&search=Cat"));
        var all = await Data(await _client.Send(HttpMethod.Get, "/api/products/all?search=Cat", admin));
        var anonymousAll = await _client.Send(HttpMethod.Get, "/api/products/all");
        // An unpublished product must be 404 to anonymous callers and 200 to the admin. It must
        // also be refused with 400 when quoted.
        var anonymousHidden = await _client.Send(HttpMethod.Get, $"/api/products/{hidden}");
        var adminHidden = await _client.Send(HttpMethod.Get, $"/api/products/{hidden}", admin);
        var quoteHidden = await _client.Send(HttpMethod.Post, "/api/products/quote", body: new { items = new[] { new { productId = hidden, quantity = 1 } } });

        Assert.Equal(["Cat Cap", "Cat Racket"], Names(shop));
        Assert.Equal(["Cat Racket"], Names(rackets));
        Assert.Equal(["Cat Cap", "Cat Hidden", "Cat Racket"], Names(all));
        Assert.Equal(HttpStatusCode.Unauthorized, anonymousAll.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, anonymousHidden.StatusCode);
        Assert.Equal(HttpStatusCode.OK, adminHidden.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, quoteHidden.StatusCode);
    }

    [Fact]
    public async Task Quote_AddsDiscountedLines_AndShippingBelowTheFreeMinimum()
    {
        var admin = await _client.AdminToken();
        // A 50 fee and a 5000 free-shipping minimum set the numbers the quote assertions below
        // rely on. The negative fee must be refused, so the read-back still shows 50.
        var settings = await _client.Send(HttpMethod.Put, "/api/products/settings", admin, new { shippingFee = 50, freeShippingMinimum = 5000 });
        var negative = await _client.Send(HttpMethod.Put, "/api/products/settings", admin, new { shippingFee = -1, freeShippingMinimum = 0 });
        var read = await Data(await _client.Send(HttpMethod.Get, "/api/products/settings"));
        var balls = await CreateProduct(admin, new { name = "Quote Balls", price = 120, category = "Balls", stock = 50, isPublished = true });
        var racket = await CreateProduct(admin, new { name = "Quote Racket", price = 2000, discountPercent = 10, category = "Rackets", stock = 5, isPublished = true });

        // Always quotes both products in the same order, so only the quantities change between
        // calls.
        async Task<JsonElement> Quote(int ballCount, int racketCount) => await Data(await _client.Send(HttpMethod.Post, "/api/products/quote",
            body: new { items = new[] { new { productId = balls, quantity = ballCount }, new { productId = racket, quantity = racketCount } } }));
        var belowMinimum = await Quote(3, 1);
        var aboveMinimum = await Quote(0, 3);
        // A cart whose only line has quantity 0 counts as empty and is refused, rather than quoted
        // at zero.
        var empty = await _client.Send(HttpMethod.Post, "/api/products/quote", body: new { items = new[] { new { productId = balls, quantity = 0 } } });

        Assert.Equal(HttpStatusCode.OK, settings.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, negative.StatusCode);
        Assert.Equal(50m, read.GetProperty("shippingFee").GetDecimal());
        // 3 x 120 + 1 x (2000 - 10%) = 2160, plus 50 shipping.
        Assert.Equal(2160m, belowMinimum.GetProperty("subtotal").GetDecimal());
        Assert.Equal(2210m, belowMinimum.GetProperty("total").GetDecimal());
        // 5000 - 2160 = 2840 still needed to reach free shipping.
        Assert.Equal(2840m, belowMinimum.GetProperty("amountUntilFreeShipping").GetDecimal());
        // 3 x 1800 = 5400 reaches the 5000 minimum: no shipping; the zero-quantity ball line is dropped.
        Assert.Equal(5400m, aboveMinimum.GetProperty("total").GetDecimal());
        Assert.True(aboveMinimum.GetProperty("freeShippingApplied").GetBoolean());
        // Only the racket line remains, because the zero-quantity ball line is left out.
        Assert.Single(aboveMinimum.GetProperty("lines").EnumerateArray());
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("The cart is empty.", (await Body(empty)).GetProperty("message").GetString());
    }
}
