/*
 * End-to-end tests cover news articles and categories, ad banners and display settings over HTTP,
 * with one client on the class fixture's shared database. OkBody requires a 200 answer and returns
 * the parsed body; OkData narrows that to its data property, and Article builds on OkData to
 * create an article and return its id. Names turns a JSON array into the string values of one
 * property for ordered or Contains checks. Articles left by other tests in the class are excluded
 * by search or title prefix where the exact order is asserted.
 */
using System.Net;
using System.Text.Json;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Tests;

public class ContentTests : IClassFixture<DorlaLioFactory>
{
    /// <summary>
    /// A fixed id no created row is expected to have, used for the unknown-article and
    /// unknown-category cases.
    /// </summary>
    private static readonly Guid UnknownId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    private readonly HttpClient _client;

    public ContentTests(DorlaLioFactory factory)
    {
        _client = factory.CreateClient();
    }

    /// <summary>A call that must answer 200; returns its body (display settings answer plain DTOs).</summary>
    private async Task<JsonElement> OkBody(HttpMethod method, string url, string? token, object? body = null)
    {
        var response = await _client.Send(method, url, token, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await Body(response);
    }

    /// <summary>
    /// Most endpoints wrap results in a data property; this asserts 200 and unwraps it.
    /// </summary>
    private async Task<JsonElement> OkData(HttpMethod method, string url, string? token, object? body = null)
        => (await OkBody(method, url, token, body)).GetProperty("data");

    /// <summary>
    /// Creates an article with placeholder summary and content; a null categoryId leaves it
    /// uncategorised.
    /// </summary>
    private async Task<string> Article(string admin, string title, bool published, Guid? categoryId = null)
        => (await OkData(HttpMethod.Post, "/api/news", admin, new { title, categoryId, summary = "s", content = "c", isPublished = published }))
            .GetProperty("id").GetString()!;

    /// <summary>
    /// Defaults to the title property; pass "name" for categories and banners.
    /// </summary>
    private static string[] Names(JsonElement items, string property = "title")
        => items.EnumerateArray().Select(i => i.GetProperty(property).GetString()!).ToArray();

    [Fact]
    public async Task News_AdminPublishes_OthersReadOnlyPublishedByListIdAndSlug()
    {
        var admin = await _client.AdminToken();
        // The category slug is derived from its name: "Tour News" becomes "tour-news".
        var category = await OkData(HttpMethod.Post, "/api/news/categories", admin, new { name = "Tour News" });
        var categoryId = category.GetProperty("id").GetGuid();
        var published = await Article(admin, "Final Tonight", true, categoryId);
        var draft = await Article(admin, "Hidden Draft", false, categoryId);
        // No token means 401, not a validation error.
        var anonymousCreate = await _client.Send(HttpMethod.Post, "/api/news", null, new { title = "x" });
        // A whitespace-only name counts as empty.
        var emptyCategory = await _client.Send(HttpMethod.Post, "/api/news/categories", admin, new { name = " " });

        // Anonymous readers get only published articles, while the admin also sees drafts.
        var anonymous = Names((await OkData(HttpMethod.Get, "/api/news?pageSize=100", null)).GetProperty("items"));
        var forAdmin = Names((await OkData(HttpMethod.Get, "/api/news?pageSize=100", admin)).GetProperty("items"));
        // The slug route uses the title's slug: "Final Tonight" becomes "final-tonight".
        var bySlug = await OkData(HttpMethod.Get, "/api/news/slug/final-tonight", null);
        var byId = await OkData(HttpMethod.Get, $"/api/news/{published}", null);

        Assert.Equal("tour-news", category.GetProperty("slug").GetString());
        Assert.Contains("Tour News", Names(await OkData(HttpMethod.Get, "/api/news/categories", null), "name"));
        Assert.Equal(HttpStatusCode.Unauthorized, anonymousCreate.StatusCode);
        Assert.Equal("Category name is required.", (await Body(emptyCategory)).GetProperty("message").GetString());
        Assert.Contains("Final Tonight", anonymous);
        Assert.DoesNotContain("Hidden Draft", anonymous);
        Assert.Contains("Hidden Draft", forAdmin);
        Assert.Equal(published, bySlug.GetProperty("id").GetString());
        Assert.Equal("Tour News", byId.GetProperty("categoryName").GetString());
        // A draft by id, a draft by slug and an unknown id all answer the same 404 message, so to
        // the public a draft looks like a missing article.
        foreach (var url in new[] { $"/api/news/{draft}", "/api/news/slug/hidden-draft", $"/api/news/{UnknownId}" })
        {
            var response = await _client.Send(HttpMethod.Get, url, null);
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Equal("Article not found.", (await Body(response)).GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task News_AdminFeaturesUpdatesAndDeletes()
    {
        var admin = await _client.AdminToken();
        var first = await Article(admin, "First Story", true);
        var second = await Article(admin, "Second Story", true);
        var draft = await Article(admin, "Draft Story", false);

        // The body is a bare JSON true; the asserts show that featuring the second article clears
        // the flag on the first.
        await OkData(HttpMethod.Patch, $"/api/news/{first}/featured", admin, true);
        var featured = await OkData(HttpMethod.Patch, $"/api/news/{second}/featured", admin, true);
        var featureDraft = await _client.Send(HttpMethod.Patch, $"/api/news/{draft}/featured", admin, true);
        var moveTo = (await OkData(HttpMethod.Post, "/api/news/categories", admin, new { name = "Club News" })).GetProperty("id").GetGuid();
        // The update publishes the draft and moves it to a new category in one call.
        var updated = await OkData(HttpMethod.Put, $"/api/news/{draft}", admin, new { title = "Draft Out", isPublished = true, categoryId = moveTo });
        var unknownCategory = await _client.Send(HttpMethod.Put, $"/api/news/{first}", admin, new { title = "x", categoryId = UnknownId });
        await OkData(HttpMethod.Delete, $"/api/news/{second}", admin);
        // Deleting an already deleted article answers 400, as asserted below, rather than 404.
        var deleteAgain = await _client.Send(HttpMethod.Delete, $"/api/news/{second}", admin);

        Assert.True(featured.GetProperty("isFeatured").GetBoolean());
        Assert.False((await OkData(HttpMethod.Get, $"/api/news/{first}", null)).GetProperty("isFeatured").GetBoolean());
        Assert.Equal("Only published articles can be featured.", (await Body(featureDraft)).GetProperty("message").GetString());
        Assert.True(updated.GetProperty("isPublished").GetBoolean());
        Assert.Equal("Club News", updated.GetProperty("categoryName").GetString());
        Assert.Equal("Draft Out", (await OkData(HttpMethod.Get, $"/api/news/{draft}", null)).GetProperty("title").GetString());
        Assert.Equal("Category not found.", (await Body(unknownCategory)).GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Send(HttpMethod.Get, $"/api/news/{second}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, deleteAgain.StatusCode);
    }

    [Fact]
    public async Task Banners_ActiveListKeepsLiveOnesOfThePlacement_AdminManagesAll()
    {
        var admin = await _client.AdminToken();
        // Posts a banner with a one-week schedule preset and an image URL; startDate and isActive
        // vary its status.
        async Task<string> Banner(string name, AdBannerPlacement placement, DateTime? startDate = null, bool isActive = true)
            => (await OkData(HttpMethod.Post, "/api/ad-banners", admin, new { name, placement = (int)placement, imageUrl = "/uploads/ad.png", schedulePreset = (int)AdSchedulePreset.OneWeek, startDate, isActive }))
                .GetProperty("id").GetString()!;
        var live = await Banner("Live", AdBannerPlacement.NewsTop);
        // Starting two days from now makes this banner Scheduled rather than Live.
        await Banner("Future", AdBannerPlacement.NewsTop, DateTime.UtcNow.AddDays(2));
        await Banner("Off", AdBannerPlacement.NewsTop, isActive: false);
        var home = await Banner("Home", AdBannerPlacement.HomeLeaderboard);
        // An empty imageUrl with no video is refused.
        var noMedia = await _client.Send(HttpMethod.Post, "/api/ad-banners", admin, new { name = "Empty", imageUrl = "" });

        // The public list for a placement returns only banners that are active and already
        // started: Live, not Future or Off, nor Home on another placement.
        var newsTop = await OkData(HttpMethod.Get, "/api/ad-banners?placement=NewsTop", null);
        var all = await OkData(HttpMethod.Get, "/api/ad-banners/all", admin);
        // Moving Home to NewsTop keeps it Live.
        var moved = await OkData(HttpMethod.Put, $"/api/ad-banners/{home}", admin, new { name = "Home moved", placement = (int)AdBannerPlacement.NewsTop, imageUrl = "/uploads/ad.png" });
        await OkData(HttpMethod.Delete, $"/api/ad-banners/{live}", admin);

        Assert.Equal(["Live"], Names(newsTop, "name"));
        Assert.Equal(["Future:Scheduled", "Home:Live", "Live:Live", "Off:Inactive"],
            all.EnumerateArray().Select(b => $"{b.GetProperty("name")}:{b.GetProperty("status")}").Order());
        Assert.Equal("Banner must have an image or video.", (await Body(noMedia)).GetProperty("message").GetString());
        Assert.Equal("Live", moved.GetProperty("status").GetString());
        // After Live is deleted, the numeric placement query returns only the moved banner.
        Assert.Equal(["Home moved"], Names(await OkData(HttpMethod.Get, "/api/ad-banners?placement=6", null), "name"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.Send(HttpMethod.Get, "/api/ad-banners/all", null)).StatusCode);
        // A deleted banner is gone even for the admin.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.Send(HttpMethod.Get, $"/api/ad-banners/{live}", admin)).StatusCode);
    }

    [Fact]
    public async Task DisplaySettings_AdminChangesSettingsAndNewsOrder_PublicListFollows()
    {
        var admin = await _client.AdminToken();
        // Created in C, A, B order so the manual order differs from alphabetical order.
        var ids = new[] { await Article(admin, "Order C", true), await Article(admin, "Order A", true), await Article(admin, "Order B", true) };

        // Only two settings are sent; newsLayoutMode stays "grid", as asserted below.
        await OkBody(HttpMethod.Put, "/api/display-settings", admin, new { newsSortMode = "manual", mediaLayoutMode = "list" });
        var settings = await OkBody(HttpMethod.Get, "/api/display-settings", null);
        // orderedIds sets the manual news order to exactly the array's order.
        var reorder = await _client.Send(HttpMethod.Post, "/api/display-settings/reorder", admin, new { section = "News", orderedIds = ids });
        var items = await OkBody(HttpMethod.Get, "/api/display-settings/reorder/news", admin);
        // Banners is not among the sections the reorder endpoint accepts.
        var unknown = await _client.Send(HttpMethod.Get, "/api/display-settings/reorder/banners", admin);
        var anonymousPut = await _client.Send(HttpMethod.Put, "/api/display-settings", null, new { newsSortMode = "newest" });
        var list = await OkData(HttpMethod.Get, "/api/news?search=Order", null);

        Assert.Equal("manual", settings.GetProperty("newsSortMode").GetString());
        Assert.Equal("list", settings.GetProperty("mediaLayoutMode").GetString());
        Assert.Equal("grid", settings.GetProperty("newsLayoutMode").GetString());
        Assert.Equal(HttpStatusCode.OK, reorder.StatusCode);
        // Filtering by the "Order" prefix drops other tests' articles from the reorder list.
        Assert.Equal(["Order C", "Order A", "Order B"], Names(items).Where(t => t.StartsWith("Order")));
        // With manual sort mode the public search lists C, A, B, following the stored order.
        Assert.Equal(["Order C", "Order A", "Order B"], Names(list.GetProperty("items")));
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("Unknown section. Use news, tournaments, players, or media.", (await Body(unknown)).GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymousPut.StatusCode);
    }
}
