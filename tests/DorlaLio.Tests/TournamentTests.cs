/*
 * Integration tests for tournament management: create, update, delete, public and admin lists,
 * organizer and staff lists, events and the share page. Organizers are registered, approved and
 * promoted through the TestApi helpers and then logged in. The admin token comes from the
 * factory's seeded admin account. Tournaments are created over the API with the Tournament body
 * builder, and some fields are adjusted afterwards in the database. Every test uses names unique
 * to that test, so the list queries that search by them ignore rows from other tests in the same
 * fixture.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Tests;

public class TournamentTests : IClassFixture<DorlaLioFactory>
{
    /// <summary>
    /// A fixed id that none of these tests create, used to reach not-found and bad-request paths.
    /// </summary>
    private static readonly Guid UnknownId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    private readonly DorlaLioFactory _factory;
    private readonly HttpClient _client;

    public TournamentTests(DorlaLioFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// Holds the user id for staff assignments and the token for requests.
    /// </summary>
    private record Organizer(string UserId, string Token);

    /// <summary>A registered user made organizer the way the code models it (Role and an OrganizerProfiles row), then logged in.</summary>
    private async Task<Organizer> NewOrganizer()
    {
        var email = $"{Guid.NewGuid():N}@example.com";
        var userId = await _client.Register(email, "منظم");
        _factory.Approve(userId);
        _factory.MakeOrganizer(userId);
        return new Organizer(userId, await _client.Token(email));
    }

    /// <summary>
    /// Builds a create or update body. The start and end dates are date strings, end may be null,
    /// and status defaults to 1. The first media file is an image, which becomes the tournament's
    /// imageUrl. The category string is split on " + " into events, and an empty one is left to the
    /// server.
    /// </summary>
    private static object Tournament(string name, string start, string? end = null, string category = "", int status = 1, string description = "وصف البطولة") => new
    {
        name, description, startDate = start, endDate = end, location = "القاهرة", tournamentType = "فردي", category, status,
        mediaFiles = new[] { new { url = "https://cdn.test/poster.jpg", type = "image" } }
    };

    /// <summary>
    /// Creation must succeed; the new id is read from the response data.
    /// </summary>
    private async Task<Guid> Create(string token, object body)
    {
        var response = await _client.Send(HttpMethod.Post, "/api/tournaments", token, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await Data(response)).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Anonymous public listing with a page size large enough that a test's few tournaments all
    /// come back on one page. The query is appended after "&amp;".
    /// </summary>
    private async Task<List<string>> ListNames(string query)
    {
        var data = await Data(await _client.GetAsync($"/api/tournaments?pageSize=100&{query}"));
        return data.GetProperty("items").EnumerateArray().Select(t => t.GetProperty("name").GetString()!).ToList();
    }

    /// <summary>
    /// Lists a tournament's events as Arabic and English name pairs in the order the server returns
    /// them.
    /// </summary>
    private async Task<List<(string Name, string NameEn)>> Events(Guid id)
        => (await Data(await _client.GetAsync($"/api/tournaments/{id}/events"))).EnumerateArray()
            .Select(e => (e.GetProperty("name").GetString()!, e.GetProperty("nameEn").GetString()!)).ToList();

    [Fact]
    public async Task Create_AsOrganizer_SetsImageAndEventsFromCategories_RefusesEndBeforeStart()
    {
        var org = await NewOrganizer();

        var created = await _client.Send(HttpMethod.Post, "/api/tournaments", org.Token, Tournament("كأس الإنشاء", "2035-05-01", "2035-05-07", "فردي رجال + زوجي مختلط"));
        // An end date before the start date is refused with a fixed message.
        var refused = await _client.Send(HttpMethod.Post, "/api/tournaments", org.Token, Tournament("مقلوبة", "2035-05-07", "2035-05-01"));

        var data = await Data(created);
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        Assert.Equal("https://cdn.test/poster.jpg", data.GetProperty("imageUrl").GetString());
        Assert.Equal(1, data.GetProperty("status").GetInt32());
        Assert.Equal([("فردي رجال", "Men's Singles"), ("زوجي مختلط", "Mixed Doubles")], await Events(data.GetProperty("id").GetGuid()));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("End date must be after start date.", (await Body(refused)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Create_WithoutCategory_UsesDefaultEvents()
    {
        var id = await Create(await _client.AdminToken(), Tournament("كأس الأدمن", "2035-06-01"));

        var events = await Events(id);
        var data = await Data(await _client.GetAsync($"/api/tournaments/{id}"));

        // With no category, five default events are added, and the tournament's category is then
        // the events' names joined with " + ".
        Assert.Equal(5, events.Count);
        Assert.Equal(string.Join(" + ", events.Select(e => e.Name)), data.GetProperty("category").GetString());
        // A missing end date takes the start date.
        Assert.Equal("2035-06-01T00:00:00", data.GetProperty("endDate").GetString());
    }

    [Fact]
    public async Task Update_ByOwnerAndAdmin_RefusesOtherOrganizerAndEndBeforeStart()
    {
        var owner = await NewOrganizer();
        var other = await NewOrganizer();
        var id = await Create(owner.Token, Tournament("قبل التعديل", "2035-07-01", "2035-07-03"));

        var byOther = await _client.Send(HttpMethod.Put, $"/api/tournaments/{id}", other.Token, Tournament("مسروقة", "2035-07-01", "2035-07-03"));
        var badDates = await _client.Send(HttpMethod.Put, $"/api/tournaments/{id}", owner.Token, Tournament("x", "2035-07-03", "2035-07-01"));
        var byOwner = await _client.Send(HttpMethod.Put, $"/api/tournaments/{id}", owner.Token, Tournament("بعد التعديل", "2035-07-01", "2035-07-05", status: 2));
        var byAdmin = await _client.Send(HttpMethod.Put, $"/api/tournaments/{id}", await _client.AdminToken(), Tournament("تعديل الأدمن", "2035-07-01", "2035-07-05", status: 3));

        // An organizer who does not own the tournament gets 404 with "Access denied." rather than
        // 403.
        Assert.Equal(HttpStatusCode.NotFound, byOther.StatusCode);
        Assert.Equal("Access denied.", (await Body(byOther)).GetProperty("message").GetString());
        Assert.Equal("End date must be after start date.", (await Body(badDates)).GetProperty("message").GetString());
        var ownerData = await Data(byOwner);
        Assert.Equal("بعد التعديل", ownerData.GetProperty("name").GetString());
        Assert.Equal(2, ownerData.GetProperty("status").GetInt32());
        Assert.Equal(HttpStatusCode.OK, byAdmin.StatusCode);
        // The admin's change is checked in the database, since the admin update's body is not
        // read.
        Assert.Equal("تعديل الأدمن", _factory.WithDb(db => db.Tournaments.Single(t => t.Id == id).Name));
    }

    [Fact]
    public async Task Delete_ByOwnerAndAdmin_RefusesOtherOrganizerAndUnknownId()
    {
        var owner = await NewOrganizer();
        var other = await NewOrganizer();
        var mine = await Create(owner.Token, Tournament("للحذف", "2035-08-01"));
        var forAdmin = await Create(other.Token, Tournament("يحذفها الأدمن", "2035-08-01"));
        var admin = await _client.AdminToken();

        var byOther = await _client.Send(HttpMethod.Delete, $"/api/tournaments/{mine}", other.Token);
        var byOwner = await _client.Send(HttpMethod.Delete, $"/api/tournaments/{mine}", owner.Token);
        var byAdmin = await _client.Send(HttpMethod.Delete, $"/api/tournaments/{forAdmin}", admin);
        var unknown = await _client.Send(HttpMethod.Delete, $"/api/tournaments/{UnknownId}", admin);

        Assert.Equal("Access denied.", (await Body(byOther)).GetProperty("message").GetString());
        Assert.Equal(HttpStatusCode.OK, byOwner.StatusCode);
        Assert.Equal(HttpStatusCode.OK, byAdmin.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.False(_factory.WithDb(db => db.Tournaments.Any(t => t.Id == mine || t.Id == forAdmin)));
        Assert.False(_factory.WithDb(db => db.TournamentEvents.Any(e => e.TournamentId == mine || e.TournamentId == forAdmin)));
    }

    [Fact]
    public async Task PublicList_FiltersBySearchStatusAndDates_HidesDrafts_RefusesBadStatus()
    {
        var org = await NewOrganizer();
        await Create(org.Token, Tournament("قائمةعامة منشورة", "2035-09-01", "2035-09-03"));
        var draft = await Create(org.Token, Tournament("قائمةعامة مسودة", "2035-09-01"));
        await _client.Send(HttpMethod.Put, $"/api/tournaments/{draft}", org.Token, Tournament("قائمةعامة مسودة", "2035-09-01", status: 0));
        var done = await Create(org.Token, Tournament("قائمةعامة منتهية", "2036-01-01"));
        await _client.Send(HttpMethod.Put, $"/api/tournaments/{done}", org.Token, Tournament("قائمةعامة منتهية", "2036-01-01", status: 3));

        // The draft is hidden from the public list, and results come back in start-date order.
        Assert.Equal(["قائمةعامة منشورة", "قائمةعامة منتهية"], await ListNames("search=قائمةعامة"));
        // The status filter takes a name, and "Completed" matches the tournament updated to status
        // 3.
        Assert.Equal(["قائمةعامة منتهية"], await ListNames("search=قائمةعامة&status=Completed"));
        // The date window from 2035-09-02 to 2035-12-31 keeps the tournament running from
        // 2035-09-01 to 2035-09-03 because it overlaps the window, and drops the one starting in
        // 2036.
        Assert.Equal(["قائمةعامة منشورة"], await ListNames("search=قائمةعامة&fromDate=2035-09-02&toDate=2035-12-31"));
        // A status name that does not exist gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/tournaments?status=Bogus")).StatusCode);
    }

    [Fact]
    public async Task PublicList_Timing_SplitsUpcomingAndPastAroundReferenceDate()
    {
        var org = await NewOrganizer();
        await Create(org.Token, Tournament("توقيت ماضية قديمة", "2015-01-01", "2015-01-02"));
        await Create(org.Token, Tournament("توقيت ماضية", "2016-01-01", "2016-01-02"));
        await Create(org.Token, Tournament("توقيت قادمة بعيدة", "2036-01-01"));
        await Create(org.Token, Tournament("توقيت قادمة", "2035-01-01"));

        Assert.Equal(["توقيت قادمة", "توقيت قادمة بعيدة", "توقيت ماضية", "توقيت ماضية قديمة"], await ListNames("search=توقيت"));
        Assert.Equal(["توقيت قادمة", "توقيت قادمة بعيدة"], await ListNames("search=توقيت&timing=upcoming"));
        Assert.Equal(["توقيت ماضية", "توقيت ماضية قديمة"], await ListNames("search=توقيت&timing=past"));
        // With a reference date of 2016-01-01, the tournament held on 2016-01-01 and 2016-01-02 no
        // longer counts as past, which leaves only the 2015 one.
        Assert.Equal(["توقيت ماضية قديمة"], await ListNames("search=توقيت&timing=past&referenceDate=2016-01-01"));
    }

    [Fact]
    public async Task GetById_ArabicAndEnglish_FallsBackToArabicWhenEnglishEmpty_UnknownIsNotFound()
    {
        var org = await NewOrganizer();
        var id = await Create(org.Token, Tournament("بطولة اللغة", "2035-10-01"));
        _factory.WithDb(db => db.Tournaments.Where(t => t.Id == id)
            .ExecuteUpdate(s => s.SetProperty(t => t.NameEn, "Language Cup").SetProperty(t => t.LocationEn, "")));

        var ar = await Data(await _client.GetAsync($"/api/tournaments/{id}"));
        var en = await Data(await _client.GetAsync($"/api/tournaments/{id}?lang=en"));
        var unknown = await _client.GetAsync($"/api/tournaments/{UnknownId}");

        Assert.Equal("بطولة اللغة", ar.GetProperty("name").GetString());
        Assert.Equal("Language Cup", en.GetProperty("name").GetString());
        Assert.Equal("القاهرة", en.GetProperty("location").GetString());
        // The English name also appears in list results requested with lang=en.
        Assert.Contains("Language Cup", await ListNames($"search=بطولة اللغة&lang=en"));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task ManageList_AdminOnly_IncludesDrafts()
    {
        var org = await NewOrganizer();
        var draft = await Create(org.Token, Tournament("إدارة مسودة", "2035-11-01"));
        await _client.Send(HttpMethod.Put, $"/api/tournaments/{draft}", org.Token, Tournament("إدارة مسودة", "2035-11-01", status: 0));

        var asAdmin = await Data(await _client.Send(HttpMethod.Get, "/api/tournaments/all?pageSize=100", await _client.AdminToken()));
        var asOrganizer = await _client.Send(HttpMethod.Get, "/api/tournaments/all", org.Token);

        Assert.Contains(asAdmin.GetProperty("items").EnumerateArray(), t => t.GetProperty("id").GetGuid() == draft);
        Assert.Equal(HttpStatusCode.Forbidden, asOrganizer.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("/api/tournaments/all")).StatusCode);
    }

    [Fact]
    public async Task MyTournaments_ListsOwnedAndApprovedStaffTournaments_WhichTheOrganizerMayEdit()
    {
        var owner = await NewOrganizer();
        var staff = await NewOrganizer();
        var owned = await Create(staff.Token, Tournament("ملكي", "2035-12-01"));
        var assigned = await Create(owner.Token, Tournament("معيّن عليها", "2035-12-02"));
        var pending = await Create(owner.Token, Tournament("طلب معلّق", "2035-12-03"));
        _factory.WithDb(db =>
        {
            db.TournamentStaffAssignments.Add(new TournamentStaffAssignment { Id = Guid.NewGuid(), UserId = staff.UserId, TournamentId = assigned, IsApproved = true, CreatedAt = DateTime.UtcNow });
            db.TournamentStaffAssignments.Add(new TournamentStaffAssignment { Id = Guid.NewGuid(), UserId = staff.UserId, TournamentId = pending, IsApproved = false, CreatedAt = DateTime.UtcNow });
            return db.SaveChanges();
        });

        var mine = (await Data(await _client.Send(HttpMethod.Get, "/api/tournaments/my", staff.Token))).EnumerateArray().Select(t => t.GetProperty("id").GetGuid()).ToList();
        var editAssigned = await _client.Send(HttpMethod.Post, $"/api/tournaments/{assigned}/events", staff.Token, new { name = "حدث الطاقم" });
        var editPending = await _client.Send(HttpMethod.Post, $"/api/tournaments/{pending}/events", staff.Token, new { name = "حدث الطاقم" });

        // Both the ids and their order are compared exactly.
        Assert.Equal([assigned, owned], mine);
        Assert.Equal(HttpStatusCode.OK, editAssigned.StatusCode);
        // A pending assignment gives no edit rights and is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, editPending.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("/api/tournaments/my")).StatusCode);
    }

    [Fact]
    public async Task Events_CreateUpdateDelete_RefuseBlankNameOtherOrganizerAndUnknownEvent()
    {
        var org = await NewOrganizer();
        var other = await NewOrganizer();
        var id = await Create(org.Token, Tournament("بطولة الأحداث", "2036-02-01", category: "فردي رجال"));

        var created = await _client.Send(HttpMethod.Post, $"/api/tournaments/{id}/events", org.Token, new { name = " زوجي رجال ", nameEn = "Men's Doubles" });
        var createdData = await Data(created);
        var eventId = createdData.GetProperty("id").GetGuid();
        var blank = await _client.Send(HttpMethod.Post, $"/api/tournaments/{id}/events", org.Token, new { name = "  " });
        var byOther = await _client.Send(HttpMethod.Post, $"/api/tournaments/{id}/events", other.Token, new { name = "x" });
        var updated = await _client.Send(HttpMethod.Put, $"/api/tournaments/{id}/events/{eventId}", org.Token, new { name = "زوجي مفتوح", nameEn = "", sortOrder = 7 });
        var unknownUpdate = await _client.Send(HttpMethod.Put, $"/api/tournaments/{id}/events/{UnknownId}", org.Token, new { name = "a", sortOrder = 1 });
        var afterUpdate = await Events(id);
        var deleted = await _client.Send(HttpMethod.Delete, $"/api/tournaments/{id}/events/{eventId}", org.Token);
        var deletedAgain = await _client.Send(HttpMethod.Delete, $"/api/tournaments/{id}/events/{eventId}", org.Token);

        // The event name is trimmed before it is stored.
        Assert.Equal("زوجي رجال", createdData.GetProperty("name").GetString());
        Assert.Equal("Event name is required.", (await Body(blank)).GetProperty("message").GetString());
        Assert.Equal("Access denied.", (await Body(byOther)).GetProperty("message").GetString());
        Assert.Equal(7, (await Data(updated)).GetProperty("sortOrder").GetInt32());
        Assert.Equal("Event not found.", (await Body(unknownUpdate)).GetProperty("message").GetString());
        // The updated event keeps an empty English name, and its sort order of 7 places it after
        // the event taken from the category.
        Assert.Equal([("فردي رجال", "Men's Singles"), ("زوجي مفتوح", "")], afterUpdate);
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        // Deleting the same event a second time gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, deletedAgain.StatusCode);
        Assert.Equal([("فردي رجال", "Men's Singles")], await Events(id));
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync($"/api/tournaments/{UnknownId}/events")).StatusCode);
    }

    [Fact]
    public async Task Events_SeedDefaultsAndSyncFromCategories_SyncWithoutCategoriesFails()
    {
        var admin = await _client.AdminToken();
        var withCategory = await Create(admin, Tournament("بطولة المزامنة", "2036-03-01", category: "فردي سيدات"));
        var noCategory = await Create(admin, Tournament("بدون فئات", "2036-03-01"));
        await _client.Send(HttpMethod.Post, $"/api/tournaments/{withCategory}/events", admin, new { name = "حدث زائد" });
        // Creating a tournament without a category fills one in from the default events, as the
        // earlier test shows. This update sends an empty category again, so that syncing has
        // nothing to draw from.
        await _client.Send(HttpMethod.Put, $"/api/tournaments/{noCategory}", admin, Tournament("بدون فئات", "2036-03-01"));

        var synced = await _client.Send(HttpMethod.Post, $"/api/tournaments/{withCategory}/events/sync-from-categories", admin);
        var seeded = await _client.Send(HttpMethod.Post, $"/api/tournaments/{noCategory}/events/seed-defaults", admin);
        var syncFails = await _client.Send(HttpMethod.Post, $"/api/tournaments/{noCategory}/events/sync-from-categories", admin);

        // Syncing rebuilds the events from the category, dropping the extra event that was added
        // by hand.
        Assert.Equal(["فردي سيدات"], (await Data(synced)).EnumerateArray().Select(e => e.GetProperty("name").GetString()));
        Assert.Equal(5, (await Data(seeded)).GetArrayLength());
        Assert.Equal(HttpStatusCode.BadRequest, syncFails.StatusCode);
        // The refusal message is compared exactly as the server returns it.
        Assert.Equal("أضف الفئات العمرية أولاً، أو اختر فئات البطولة.", (await Body(syncFails)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task SharePage_HasOgTagsWithNameDatesAndImage_AndFallbackForUnknownId()
    {
        var org = await NewOrganizer();
        var id = await Create(org.Token, Tournament("بطولة المشاركة", "2035-05-01", "2035-05-07", description: "وصف قصير."));

        var page = await _client.GetAsync($"/api/share/tournaments/{id}");
        var english = await (await _client.GetAsync($"/api/share/tournaments/{id}?lang=en")).Content.ReadAsStringAsync();
        var fallback = await (await _client.GetAsync($"/api/share/tournaments/{UnknownId}")).Content.ReadAsStringAsync();
        var html = await page.Content.ReadAsStringAsync();

        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        Assert.Contains("<meta property=\"og:title\" content=\"بطولة المشاركة\">", html);
        Assert.Contains("<meta property=\"og:image\" content=\"https://cdn.test/poster.jpg\">", html);
        // The default page formats the dates in Arabic, with Arabic-Indic digits and an en dash
        // between them.
        Assert.Contains("١ مايو ٢٠٣٥ – ٧ مايو ٢٠٣٥", html);
        Assert.Contains("1 May 2035 – 7 May 2035", english);
        Assert.Contains("<title>ECLIPSE Tennis Platform</title>", fallback);
        // The fallback link uses the id in its hyphenated "D" format.
        Assert.Contains($"/tournaments/{UnknownId:D}", fallback);
    }
}
