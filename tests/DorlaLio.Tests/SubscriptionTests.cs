/*
 * Integration tests for tournament subscription over HTTP: joining categories, partners, fees,
 * eligibility, payment receipts and review, leaving, organizer removal, guest-partner merging and
 * age-category management. Each test builds its own organizer, tournament and players through the
 * shared factory: accounts are registered over the API, then adjusted directly in the database
 * with WithDb before logging in. Requests then go through the Send helper with the relevant bearer
 * token. Assertions check both status codes and the subscriber list read back anonymously, so each
 * test needs its subscribe calls to happen before the reads that depend on them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Services;

namespace DorlaLio.Tests;

public class SubscriptionTests : IClassFixture<DorlaLioFactory>
{
    /// <summary>
    /// Category names shared by the tournament's Category string, the fee overrides in ExtrasJson,
    /// the created age categories and every subscribe entry, so they must match exactly across all
    /// of them.
    /// </summary>
    private const string Singles = "فردي رجال";
    private const string Doubles = "زوجي رجال";

    private readonly DorlaLioFactory _factory;
    /// <summary>
    /// One client for every account; identity comes from the token passed to each Send call, and
    /// calls without a token run as an anonymous visitor.
    /// </summary>
    private readonly HttpClient _client;

    public SubscriptionTests(DorlaLioFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// ProfileId is the player profile id used as a partner id and in event-removal routes, while
    /// UserId is used in payment-status and merge routes.
    /// </summary>
    private record Account(string UserId, Guid ProfileId, string Token);

    /// <summary>A registered, approved player; <paramref name="age"/> sets the profile's date of birth.</summary>
    private async Task<Account> Player(string name, int? age = 30, string? gender = "male")
    {
        var email = $"{Guid.NewGuid():N}@example.com";
        var userId = await _client.Register(email, name);
        _factory.Approve(userId);
        var profileId = _factory.WithDb(db =>
        {
            var profile = db.PlayerProfiles.Single(p => p.UserId == userId);
            // The extra day back keeps the age from being one short: with age 12 the player turned
            // 12 yesterday, which is what the bound checks in the refusal test rely on.
            profile.DateOfBirth = age is null ? null : DateTime.UtcNow.Date.AddYears(-age.Value).AddDays(-1);
            profile.Gender = gender;
            db.SaveChanges();
            return profile.Id;
        });
        return new Account(userId, profileId, await _client.Token(email));
    }

    /// <summary>An organizer (OrganizerProfiles row, no player profile) with a tournament of singles (fee 200) and doubles (fee 300).</summary>
    private async Task<(Guid TournamentId, string Token)> OrganizerWithTournament()
    {
        var email = $"{Guid.NewGuid():N}@example.com";
        var userId = await _client.Register(email, "Organizer");
        var tournamentId = _factory.WithDb(db =>
        {
            var user = db.Users.Single(u => u.Id == userId);
            user.IsActive = true;
            user.PendingApproval = false;
            user.Role = UserRole.Organizer.ToString();
            // Registration creates a player profile; removing it leaves this user as an organizer
            // only, so it cannot show up as a player in searches or subscriber lists.
            db.PlayerProfiles.RemoveRange(db.PlayerProfiles.Where(p => p.UserId == userId));
            var organizer = new OrganizerProfile { Id = Guid.NewGuid(), UserId = userId, CompanyName = "Club" };
            var tournament = new Tournament
            {
                Id = Guid.NewGuid(), Name = "Cup", OrganizerProfileId = organizer.Id, Status = TournamentStatus.Published,
                StartDate = DateTime.UtcNow.AddDays(5), EndDate = DateTime.UtcNow.AddDays(8), Category = $"{Singles} + {Doubles}",
                RegistrationFee = 200, Currency = "EGP", ShowJoinButton = true, ShowSubscribersButton = true,
                ExtrasJson = JsonSerializer.Serialize(new { categoryFees = new[] { new { name = Doubles, fee = 300 } } })
            };
            db.AddRange(organizer, tournament);
            db.SaveChanges();
            return tournament.Id;
        });
        return (tournamentId, await _client.Token(email));
    }

    /// <summary>
    /// Creating an age category must succeed here, and the new id is read from the response data.
    /// Callers that expect a refusal send the request themselves instead.
    /// </summary>
    private async Task<Guid> CreateCategory(Guid tournamentId, string token, object body)
    {
        var response = await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/age-categories", token, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await Data(response)).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Reads the subscriber list with no token, so it checks what a visitor sees. The query string,
    /// if any, must begin with "?".
    /// </summary>
    private async Task<JsonElement[]> Subscribers(Guid tournamentId, string query = "")
        => (await Data(await _client.GetAsync($"/api/tournaments/{tournamentId}/subscribers{query}"))).EnumerateArray().ToArray();

    [Fact]
    public async Task Subscribe_SinglesAndDoublesWithPartner_ChargesEachCategoryFee_RefusesDoublesWithoutPartner()
    {
        var (tournamentId, _) = await OrganizerWithTournament();
        var player = await Player("Singles Player");
        var partner = await Player("Partner Player");

        var ok = await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", player.Token, new
        {
            entries = new object[]
            {
                new { competitionCategory = Singles },
                new { competitionCategory = Doubles, partnerPlayerProfileId = partner.ProfileId }
            }
        });
        var noPartner = await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", partner.Token,
            new { entries = new[] { new { competitionCategory = Doubles } } });

        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var result = await Data(ok);
        Assert.True(result.GetProperty("isSubscribed").GetBoolean());
        // The count is 1 even though the request held two entries, because subscribers are counted
        // per player, and the partner's own request failed.
        Assert.Equal(1, result.GetProperty("subscriberCount").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, noPartner.StatusCode);
        var rows = await Subscribers(tournamentId);
        // Subscriber rows are one per entry. Singles falls back to the tournament's base fee of
        // 200, and Doubles takes its override of 300.
        Assert.Equal(200m, rows.Single(r => r.GetProperty("competitionCategory").GetString() == Singles).GetProperty("unitFee").GetDecimal());
        var doubles = rows.Single(r => r.GetProperty("competitionCategory").GetString() == Doubles);
        Assert.Equal(300m, doubles.GetProperty("unitFee").GetDecimal());
        // The partner's name is resolved from the partner's player profile id.
        Assert.Equal("Partner Player", doubles.GetProperty("partnerName").GetString());
    }

    [Fact]
    public async Task Subscribe_RefusesIneligibleAgeWrongGenderAndFullCategory()
    {
        var (tournamentId, organizer) = await OrganizerWithTournament();
        await CreateCategory(tournamentId, organizer, new { name = Singles, minAge = 18, targetGender = "male" });
        await CreateCategory(tournamentId, organizer, new { name = Doubles, maxPlayers = 1 });
        var child = await Player("Young Player", age: 12);
        var woman = await Player("Woman Player", gender: "female");
        var first = await Player("First Player");
        var second = await Player("Second Player");
        // Every entry gets a guest partner so that Doubles requests pass the partner rule, which
        // keeps the Doubles refusal down to the capacity check alone.
        object Entry(string category) => new { entries = new[] { new { competitionCategory = category, partnerGuestName = "Guest" } } };

        var tooYoung = await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", child.Token, Entry(Singles));
        var wrongGender = await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", woman.Token, Entry(Singles));
        var adult = await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", first.Token, Entry(Singles));
        // This must come before the next request: it takes the only Doubles place, so the second
        // player then finds the category full.
        var fills = await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", first.Token, Entry(Doubles));
        var full = await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", second.Token, Entry(Doubles));

        Assert.Equal(HttpStatusCode.BadRequest, tooYoung.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, wrongGender.StatusCode);
        Assert.Equal(HttpStatusCode.OK, adult.StatusCode);
        Assert.Equal(HttpStatusCode.OK, fills.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, full.StatusCode);
        var categories = (await Data(await _client.Send(HttpMethod.Get, $"/api/tournaments/{tournamentId}/age-categories", second.Token))).EnumerateArray().ToArray();
        var doubles = categories.Single(c => c.GetProperty("name").GetString() == Doubles);
        // With one of one places taken, completeness reads 100 and canJoin turns false.
        Assert.Equal(100, doubles.GetProperty("completeness").GetInt32());
        Assert.False(doubles.GetProperty("canJoin").GetBoolean());
    }

    /// <summary>
    /// Both bounds are inclusive, and a missing bound places no limit. Age 12 passes a maximum of
    /// 12 but 13 fails it, 35 passes a minimum of 35 but 34 fails it, and 40 passes when neither
    /// bound is set.
    /// </summary>
    [Theory]
    [InlineData(12, null, 12, true)]
    [InlineData(13, null, 12, false)]
    [InlineData(35, 35, null, true)]
    [InlineData(34, 35, null, false)]
    [InlineData(40, null, null, true)]
    public void IsEligible_AppliesAgeBounds(int age, int? min, int? max, bool eligible)
        => Assert.Equal(eligible, TournamentSubscriptionService.IsEligible(age, min, max));

    [Fact]
    public void GenderMatches_OpenCategoryTakesAll_OtherwiseSameGenderOnly()
    {
        // An open category (null target) accepts any gender; a gendered one requires the player's
        // gender to match. The Arabic label is accepted as matching "female", and a player with no
        // recorded gender fails a "male" category.
        Assert.True(TournamentSubscriptionService.GenderMatches(null, "female"));
        Assert.True(TournamentSubscriptionService.GenderMatches("female", "سيدات"));
        Assert.False(TournamentSubscriptionService.GenderMatches("male", null));
    }

    [Fact]
    public async Task MySubscriptions_ListsTheSubscribedTournaments()
    {
        var (tournamentId, _) = await OrganizerWithTournament();
        var player = await Player("Mine Player");
        await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", player.Token,
            new { entries = new[] { new { competitionCategory = Singles } } });

        var mine = await _client.Send(HttpMethod.Get, "/api/tournaments/subscriptions/mine", player.Token);
        var anonymous = await _client.Send(HttpMethod.Get, "/api/tournaments/subscriptions/mine");

        Assert.Equal(new[] { tournamentId }, (await Data(mine)).EnumerateArray().Select(e => e.GetGuid()).ToArray());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task Subscribers_ListAllAndByAgeCategory_WithGuestPartner_AsVisitor()
    {
        var (tournamentId, organizer) = await OrganizerWithTournament();
        var singlesId = await CreateCategory(tournamentId, organizer, new { name = Singles });
        var a = await Player("Alpha Player");
        var b = await Player("Beta Player");
        await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", a.Token,
            new { entries = new[] { new { competitionCategory = Singles } } });
        await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", b.Token,
            new { entries = new[] { new { competitionCategory = Doubles, partnerGuestName = "Guest" } } });

        var all = await Subscribers(tournamentId);
        // Filtering by age-category id keeps only the entry whose competition category carries
        // that category's name, which is Alpha's Singles entry.
        var singles = await Subscribers(tournamentId, $"?ageCategoryId={singlesId}");
        // An unknown tournament gives 400 on this route, not 404.
        var unknown = await _client.GetAsync($"/api/tournaments/{Guid.NewGuid()}/subscribers");

        Assert.Equal(2, all.Length);
        var guestPartner = all.Single(r => r.GetProperty("competitionCategory").GetString() == Doubles);
        Assert.Equal("Guest", guestPartner.GetProperty("partnerName").GetString());
        // A guest partner has no profile, so its name comes straight from partnerGuestName and
        // partnerIsGuest marks it.
        Assert.True(guestPartner.GetProperty("partnerIsGuest").GetBoolean());
        var row = Assert.Single(singles);
        Assert.Equal("Alpha Player", row.GetProperty("fullNameAr").GetString());
        Assert.Equal(a.ProfileId, row.GetProperty("playerProfileId").GetGuid());
        Assert.Equal(Singles, row.GetProperty("ageCategoryName").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
    }

    [Fact]
    public async Task PaymentReceipt_StoresImage_RefusesText()
    {
        var (tournamentId, _) = await OrganizerWithTournament();
        var player = await Player("Receipt Player");
        var png = new ByteArrayContent(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        png.Headers.ContentType = new MediaTypeHeaderValue("image/png");

        var image = new HttpRequestMessage(HttpMethod.Post, $"/api/tournaments/{tournamentId}/payment-receipt")
            { Content = new MultipartFormDataContent { { png, "file", "receipt.png" } } };
        image.Headers.Authorization = new AuthenticationHeaderValue("Bearer", player.Token);
        var text = new HttpRequestMessage(HttpMethod.Post, $"/api/tournaments/{tournamentId}/payment-receipt")
            { Content = new MultipartFormDataContent { { new StringContent("hello"), "file", "receipt.txt" } } };
        text.Headers.Authorization = new AuthenticationHeaderValue("Bearer", player.Token);

        var uploaded = await _client.SendAsync(image);
        var refused = await _client.SendAsync(text);

        Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
        var url = (await Data(uploaded)).GetProperty("url").GetString()!;
        // The returned url is absolute, so only its path and query are requested through the test
        // client to prove the stored file can be served.
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync(new Uri(url).PathAndQuery)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task PaymentStatus_SetByOrganizer_RefusesUnknownStatusAndOtherOrganizer()
    {
        var (tournamentId, organizer) = await OrganizerWithTournament();
        var (_, otherOrganizer) = await OrganizerWithTournament();
        var player = await Player("Paying Player");
        await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", player.Token,
            new { entries = new[] { new { competitionCategory = Singles } }, paymentReceiptUrl = "http://x/uploads/r.png" });
        // The route is keyed by the player's user id, not by the profile id.
        var url = $"/api/tournaments/{tournamentId}/subscribers/{player.UserId}/payment-status";
        // A new subscription with a receipt starts as Pending, and statuses are serialized as
        // their enum integers.
        Assert.Equal((int)SubscriptionPaymentStatus.Pending, (await Subscribers(tournamentId)).Single().GetProperty("paymentStatus").GetInt32());

        var confirmed = await _client.Send(HttpMethod.Patch, url, organizer, new { status = "Confirmed" });
        var unknown = await _client.Send(HttpMethod.Patch, url, organizer, new { status = "Maybe" });
        var other = await _client.Send(HttpMethod.Patch, url, otherOrganizer, new { status = "Rejected" });

        Assert.Equal(HttpStatusCode.OK, confirmed.StatusCode);
        // The response data is an array of the player's subscriber rows; with one Singles entry
        // there is exactly one.
        var row = (await Data(confirmed)).EnumerateArray().Single();
        Assert.Equal((int)SubscriptionPaymentStatus.Confirmed, row.GetProperty("paymentStatus").GetInt32());
        Assert.Equal("http://x/uploads/r.png", row.GetProperty("paymentReceiptUrl").GetString());
        // Reviewing sets paymentReviewedAt and leaves the receipt url unchanged.
        Assert.NotEqual(JsonValueKind.Null, row.GetProperty("paymentReviewedAt").ValueKind);
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        // An organizer who does not own the tournament gets 400 here rather than 403.
        Assert.Equal(HttpStatusCode.BadRequest, other.StatusCode);
    }

    [Fact]
    public async Task Unsubscribe_RemovesTheSubscription_RefusesWhenNotSubscribed()
    {
        var (tournamentId, _) = await OrganizerWithTournament();
        var player = await Player("Leaving Player");
        await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", player.Token,
            new { entries = new[] { new { competitionCategory = Singles } } });

        // Leaving uses DELETE on the same route used to subscribe. The second call runs after the
        // player is already gone, so it must be refused.
        var left = await _client.Send(HttpMethod.Delete, $"/api/tournaments/{tournamentId}/subscribe", player.Token);
        var again = await _client.Send(HttpMethod.Delete, $"/api/tournaments/{tournamentId}/subscribe", player.Token);

        Assert.Equal(HttpStatusCode.OK, left.StatusCode);
        Assert.False((await Data(left)).GetProperty("isSubscribed").GetBoolean());
        Assert.Empty(await Subscribers(tournamentId));
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
    }

    [Fact]
    public async Task RemoveEventSubscriber_RemovesThePlayersEntryInThatEvent()
    {
        var (tournamentId, organizer) = await OrganizerWithTournament();
        var eventId = _factory.WithDb(db =>
        {
            var ev = new TournamentEvent { Id = Guid.NewGuid(), TournamentId = tournamentId, Name = Singles, NameEn = "Men's Singles" };
            db.Add(ev);
            db.SaveChanges();
            return ev.Id;
        });
        var player = await Player("Removed Player");
        var partner = await Player("Doubles Partner");
        await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", player.Token, new
        {
            entries = new object[]
            {
                new { competitionCategory = Singles },
                new { competitionCategory = Doubles, partnerPlayerProfileId = partner.ProfileId }
            }
        });

        // The route takes the player's profile id, and the event id ties the removal to one
        // category.
        var removed = await _client.Send(HttpMethod.Delete, $"/api/tournaments/{tournamentId}/events/{eventId}/subscribers/{player.ProfileId}", organizer);
        var unknownEvent = await _client.Send(HttpMethod.Delete, $"/api/tournaments/{tournamentId}/events/{Guid.NewGuid()}/subscribers/{player.ProfileId}", organizer);

        Assert.Equal(HttpStatusCode.OK, removed.StatusCode);
        // A single Doubles row remaining shows that removal matched the entry whose category
        // equals the event's name.
        Assert.Equal(Doubles, (await Subscribers(tournamentId)).Single().GetProperty("competitionCategory").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, unknownEvent.StatusCode);
    }

    [Fact]
    public async Task MergeTargetsAndMergeGuestPartner_AsAdmin()
    {
        var (tournamentId, _) = await OrganizerWithTournament();
        var admin = await _client.AdminToken();
        var player = await Player("Host Player");
        var target = await Player("Zeta Target");
        await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribe", player.Token,
            new { entries = new[] { new { competitionCategory = Doubles, partnerGuestName = "Zeta  Guest" } } });

        // The search returns exactly one hit because only the target's name contains "Zeta" among
        // real accounts; guest names are not listed as targets.
        var targets = await _client.Send(HttpMethod.Get, "/api/tournaments/subscriber-merge-targets?search=Zeta", admin);
        var merged = await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribers/merge-guest", admin,
            new { guestName = "zeta guest", targetUserId = target.UserId });
        var noName = await _client.Send(HttpMethod.Post, $"/api/tournaments/{tournamentId}/subscribers/merge-guest", admin,
            new { guestName = " ", targetUserId = target.UserId });

        Assert.Equal(HttpStatusCode.OK, targets.StatusCode);
        Assert.Equal(target.UserId, Assert.Single((await Data(targets)).EnumerateArray()).GetProperty("userId").GetString());
        Assert.Equal(HttpStatusCode.OK, merged.StatusCode);
        var row = (await Subscribers(tournamentId)).Single();
        // After merging, the partner becomes the target's profile and the row's partnerName comes
        // from that profile.
        Assert.Equal(target.ProfileId, row.GetProperty("partnerPlayerProfileId").GetGuid());
        Assert.Equal("Zeta Target", row.GetProperty("partnerName").GetString());
        // A guest name that is only whitespace is refused.
        Assert.Equal(HttpStatusCode.BadRequest, noName.StatusCode);
    }

    [Fact]
    public async Task AgeCategories_CreateUpdateDeleteSeedDefaults_RefusesBadAges()
    {
        var (tournamentId, organizer) = await OrganizerWithTournament();
        var url = $"/api/tournaments/{tournamentId}/age-categories";

        var categoryId = await CreateCategory(tournamentId, organizer, new { name = "Juniors", maxAge = 14, maxPlayers = 16 });
        // A minimum age above the maximum age is refused.
        var badAges = await _client.Send(HttpMethod.Post, url, organizer, new { name = "Odd", minAge = 20, maxAge = 10 });
        var updated = await _client.Send(HttpMethod.Put, $"{url}/{categoryId}", organizer, new { name = "Juniors", maxAge = 16, targetGender = "أنثى", maxPlayers = 8 });
        var deleted = await _client.Send(HttpMethod.Delete, $"{url}/{categoryId}", organizer);
        var seeded = await _client.Send(HttpMethod.Post, $"{url}/seed-defaults", organizer);
        var list = await _client.GetAsync(url);

        Assert.Equal(HttpStatusCode.BadRequest, badAges.StatusCode);
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        var dto = await Data(updated);
        Assert.Equal(16, dto.GetProperty("maxAge").GetInt32());
        // The Arabic gender label sent in the update is stored and returned as "female".
        Assert.Equal("female", dto.GetProperty("targetGender").GetString());
        Assert.Equal(8, dto.GetProperty("maxPlayers").GetInt32());
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        Assert.Equal(8, (await Data(seeded)).GetArrayLength());
        var names = (await Data(list)).EnumerateArray().Select(c => c.GetProperty("nameEn").GetString()).ToArray();
        // Seeding creates eight categories, listed in this order by their English names.
        Assert.Equal(new[] { "Under 12", "Under 14", "Under 16", "Under 18", "Open", "35+", "40+", "50+" }, names);
    }
}
