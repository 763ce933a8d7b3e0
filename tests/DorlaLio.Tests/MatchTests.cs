/*
 * Integration tests for the match, draw and order-of-play APIs. Each test builds its own cup with
 * NewCup (an organizer, a tournament and its singles and doubles events) and players with Players,
 * then drives the API as the owning organizer. Most refusal tests repeat a call with the token of
 * a second organizer from NewOrganizer. Knockout draws are read back through At and Seats, by
 * bracket round, zero-based slot index and side. In the six-player draw, slot s of round 1 feeds
 * slot s/2 of round 2, on side 1 when s is even and side 2 when s is odd. Random emails keep
 * registrations distinct, so tests sharing the database do not collide.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Tests;

public class MatchTests : IClassFixture<DorlaLioFactory>
{
    /// <summary>
    /// NewCup builds its category as "{Singles} + {Doubles}" and later finds the two created events
    /// by exactly these names.
    /// </summary>
    private const string Singles = "فردي رجال";
    private const string Doubles = "زوجي رجال";
    /// <summary>
    /// A fixed id that no test gives to a match, used to get a 404.
    /// </summary>
    private static readonly Guid UnknownId = Guid.Parse("00000000-0000-0000-0000-000000000001");

    private readonly DorlaLioFactory _factory;
    private readonly HttpClient _client;

    public MatchTests(DorlaLioFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// Bundles a tournament's id, its two event ids and the owning organizer's token, which the
    /// owner-only calls below send.
    /// </summary>
    private record Cup(Guid Id, Guid Singles, Guid Doubles, string Token);

    /// <summary>
    /// Reads the "message" property of the response body. Refusal tests compare it against the
    /// exact text.
    /// </summary>
    private static async Task<string?> Message(HttpResponseMessage response)
        => (await Body(response)).GetProperty("message").GetString();

    /// <summary>A registered, active user; returns its id, player profile and token.</summary>
    private async Task<(string UserId, Guid ProfileId, string Token)> Register(string name)
    {
        // Each call registers a new email, so the same display name can be reused across tests.
        var email = $"{Guid.NewGuid():N}@example.com";
        var userId = await _client.Register(email, name);
        _factory.Approve(userId);
        // Single requires exactly one player profile for the new user, and throws otherwise.
        var profileId = _factory.WithDb(db => db.PlayerProfiles.Single(p => p.UserId == userId).Id);
        return (userId, profileId, await _client.Token(email));
    }

    /// <summary>
    /// Names run from 1 to count, so Players(2) gives "Player1" and "Player2", and index i in the
    /// list has the name suffix i+1.
    /// </summary>
    private async Task<List<Guid>> Players(int count, string name = "Player")
    {
        var ids = new List<Guid>();
        for (var i = 1; i <= count; i++)
            ids.Add((await Register($"{name}{i}")).ProfileId);
        return ids;
    }

    /// <summary>
    /// A new token is requested after MakeOrganizer instead of reusing the one from Register, so
    /// the token is issued after the role change.
    /// </summary>
    private async Task<string> NewOrganizer()
    {
        var (userId, _, _) = await Register("Organizer");
        _factory.MakeOrganizer(userId);
        return await _client.Token(_factory.WithDb(db => db.Users.Single(u => u.Id == userId).Email)!);
    }

    /// <summary>An organizer's published tournament with a singles and a doubles event.</summary>
    private async Task<Cup> NewCup()
    {
        var token = await NewOrganizer();
        // Dates in 2035 and status 1 keep the tournament ahead of now. The category string
        // produces the two events looked up below.
        var created = await _client.Send(HttpMethod.Post, "/api/tournaments", token, new
        {
            name = "كأس", description = "وصف", startDate = "2035-05-01", endDate = "2035-05-03", location = "القاهرة",
            tournamentType = "فردي", category = $"{Singles} + {Doubles}", status = 1, showJoinButton = true
        });
        var id = (await Data(created)).GetProperty("id").GetGuid();
        // Local Event picks the event id by name; Single throws if the name is missing or appears
        // twice.
        var events = (await Data(await _client.GetAsync($"/api/tournaments/{id}/events"))).EnumerateArray().ToList();
        Guid Event(string name) => events.Single(e => e.GetProperty("name").GetString() == name).GetProperty("id").GetGuid();
        return new Cup(id, Event(Singles), Event(Doubles), token);
    }

    /// <summary>
    /// Sides follow argument order (index + 1), so the first player gets side 1 and the second side
    /// 2. The body carries no eventId.
    /// </summary>
    private Task<HttpResponseMessage> CreateMatch(Cup cup, string token, params Guid[] players) =>
        _client.Send(HttpMethod.Post, "/api/matches", token, new
        {
            tournamentId = cup.Id, round = "Round 1", scheduledAt = "2035-05-01T10:00:00",
            players = players.Select((p, i) => new { playerProfileId = p, side = i + 1 })
        });

    /// <summary>
    /// Always creates the match with the cup's own owner token and returns its id.
    /// </summary>
    private async Task<Guid> NewMatch(Cup cup, params Guid[] players) => (await Data(await CreateMatch(cup, cup.Token, players))).GetProperty("id").GetGuid();

    /// <summary>
    /// Entries carry only a profile id. Their order is the seeding order that the knockout tests
    /// assert against.
    /// </summary>
    private static object DrawPlayers(IEnumerable<Guid> ids) => ids.Select(id => new { playerProfileId = id }).ToArray();

    /// <summary>
    /// Byes are enabled, so a player count that is not a power of two is padded up to the next
    /// bracket size with byes.
    /// </summary>
    private async Task<JsonElement[]> Knockout(Cup cup, List<Guid> ids)
    {
        var response = await _client.Send(HttpMethod.Post, $"/api/matches/tournaments/{cup.Id}/draw", cup.Token,
            new { type = "Knockout", eventId = cup.Singles, useByes = true, players = DrawPlayers(ids) });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await Data(response)).EnumerateArray().ToArray();
    }

    private async Task<JsonElement[]> Draw(Cup cup, Guid eventId)
        => (await Data(await _client.GetAsync($"/api/matches/tournaments/{cup.Id}/draw?eventId={eventId}"))).EnumerateArray().ToArray();

    /// <summary>
    /// Looks only at knockout-stage matches; Single fails if no match or more than one match sits
    /// at that round and slot.
    /// </summary>
    private static JsonElement At(JsonElement[] draw, int round, int slot) => draw.Single(m =>
        m.GetProperty("drawStage").GetString() == "knockout" && m.GetProperty("bracketRound").GetInt32() == round && m.GetProperty("slotIndex").GetInt32() == slot);

    private static Guid Id(JsonElement match) => match.GetProperty("id").GetGuid();

    /// <summary>The players of a match as (side, profile id).</summary>
    private static List<(int Side, Guid Player)> Seats(JsonElement match) => match.GetProperty("players").EnumerateArray()
        .Select(p => (p.GetProperty("side").GetInt32(), p.GetProperty("playerProfileId").GetGuid())).OrderBy(s => s.Item1).ToList();

    /// <summary>
    /// setsWonSide1 is always 1, whoever wins. The score string is written from side 1's view.
    /// </summary>
    private Task<HttpResponseMessage> Result(string token, Guid matchId, Guid winner, string score = "6-3") =>
        _client.Send(HttpMethod.Post, $"/api/matches/{matchId}/result", token, new { winnerPlayerProfileId = winner, score, setsWonSide1 = 1 });

    [Fact]
    public async Task Create_ByOwner_RefusesOtherOrganizerAndSinglePlayer()
    {
        var cup = await NewCup();
        var p = await Players(2);

        // The same request is sent three times: by the owner, by a different organizer, and by the
        // owner with only one player.
        var created = await CreateMatch(cup, cup.Token, p[0], p[1]);
        var other = await CreateMatch(cup, await NewOrganizer(), p[0], p[1]);
        var single = await CreateMatch(cup, cup.Token, p[0]);

        var data = await Data(created);
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // Players come back in side order with their registered names.
        Assert.Equal(["Player1", "Player2"], data.GetProperty("players").EnumerateArray().Select(x => x.GetProperty("playerName").GetString()));
        Assert.Equal("Access denied.", await Message(other));
        Assert.Equal("At least two players are required.", await Message(single));
    }

    [Fact]
    public async Task List_FiltersByEveryParameter()
    {
        var cup = await NewCup();
        var p = await Players(2, "Lister");
        var id = await NewMatch(cup, p[0], p[1]);

        // Returns the filtered totalCount instead of the items.
        async Task<int> Count(string query) => (await Data(await _client.GetAsync($"/api/matches?{query}"))).GetProperty("totalCount").GetInt32();

        // Every filter is combined at once and still matches the one match: new matches have
        // status 0, and 2035-05-01 brackets its scheduled time.
        Assert.Equal(1, await Count($"tournamentId={cup.Id}&search=Lister1&status=0&fromDate=2035-05-01&toDate=2035-05-01"));
        // CreateMatch sends no eventId, so filtering by the singles event finds nothing.
        Assert.Equal(0, await Count($"tournamentId={cup.Id}&eventId={cup.Singles}"));
        Assert.Equal(0, await Count($"tournamentId={cup.Id}&search=nobody"));
        // excludeStatus=0 drops the match, because its status is 0.
        Assert.Equal(0, await Count($"tournamentId={cup.Id}&excludeStatus=0"));
        // fromDate one day later than the scheduled date excludes it.
        Assert.Equal(0, await Count($"tournamentId={cup.Id}&fromDate=2035-05-02"));
        // No tournament filter here. The count is 1 because only this test creates a player named
        // Lister2 in the class's database.
        Assert.Equal(1, await Count("search=Lister2"));
        var page = await Data(await _client.GetAsync($"/api/matches?tournamentId={cup.Id}&page=1&pageSize=1"));
        // The cup holds a single match, so page 1 of size 1 returns that match.
        Assert.Equal(id, Id(page.GetProperty("items")[0]));
    }

    [Fact]
    public async Task Get_ReturnsMatch_UnknownIsNotFound()
    {
        var cup = await NewCup();
        var p = await Players(2);
        var id = await NewMatch(cup, p[0], p[1]);

        var found = await _client.GetAsync($"/api/matches/{id}");
        var unknown = await _client.GetAsync($"/api/matches/{UnknownId}");

        // The single-match response includes the tournament's name, not only its id.
        Assert.Equal("كأس", (await Data(found)).GetProperty("tournamentName").GetString());
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Update_ByOwner_RefusesOtherOrganizer()
    {
        var cup = await NewCup();
        var p = await Players(2);
        var id = await NewMatch(cup, p[0], p[1]);
        // The same body is sent by the owner and by a second organizer.
        var body = new { round = "Semi Final", scheduledAt = "2035-05-02T12:00:00", status = 1 };

        var updated = await _client.Send(HttpMethod.Put, $"/api/matches/{id}", cup.Token, body);
        var other = await _client.Send(HttpMethod.Put, $"/api/matches/{id}", await NewOrganizer(), body);

        var data = await Data(updated);
        Assert.Equal("Semi Final", data.GetProperty("round").GetString());
        Assert.Equal(1, data.GetProperty("status").GetInt32());
        // scheduledAt comes back as sent, with no time zone suffix.
        Assert.Equal("2035-05-02T12:00:00", data.GetProperty("scheduledAt").GetString());
        Assert.Equal("Access denied.", await Message(other));
    }

    [Fact]
    public async Task LiveScore_PushesToSubscribedHubClient_RefusesOtherOrganizer()
    {
        var cup = await NewCup();
        var p = await Players(2);
        var id = await NewMatch(cup, p[0], p[1]);
        // Connects to the live-scores hub through the test server's in-memory handler.
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(_client.BaseAddress!, "/hubs/live-scores"), o =>
            {
                o.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
                // The in-memory handler carries plain HTTP requests, so the transport is set to
                // long polling.
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        // TrySetResult ignores any later pushes, so only the first MatchUpdated message is kept.
        var pushed = new TaskCompletionSource<JsonElement>();
        hub.On<JsonElement>("MatchUpdated", m => pushed.TrySetResult(m));
        await hub.StartAsync();
        // Joins the match group before any score is posted, so the push from the owner's post
        // below reaches this connection.
        await hub.InvokeAsync("JoinMatch", id);

        // The other organizer's post is refused. The pushed message is expected to carry only the
        // owner's score.
        var other = await _client.Send(HttpMethod.Post, $"/api/matches/{id}/live-score", await NewOrganizer(), new { score = "1-0", status = 1 });
        var live = await _client.Send(HttpMethod.Post, $"/api/matches/{id}/live-score", cup.Token, new { score = "6-4 2-1", status = 1 });

        Assert.Equal("Access denied.", await Message(other));
        Assert.Equal("6-4 2-1", (await Data(live)).GetProperty("result").GetProperty("score").GetString());
        // Waits at most 10 seconds, so a missing push fails the test instead of hanging.
        var message = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(id, Id(message));
        Assert.Equal("6-4 2-1", message.GetProperty("result").GetProperty("score").GetString());
    }

    [Fact]
    public async Task RecordResult_AdvancesWinnerAndAwardsPredictionPoints_RefusesPlayerOutsideMatch()
    {
        var cup = await NewCup();
        var p = await Players(6);
        // In the six-player draw, round 1 slot 1 is p[3] against p[4]; slot 0 is p[0]'s bye.
        var quarter = Id(At(await Knockout(cup, p), 1, 1));
        _factory.WithDb(db =>
        {
            // User "a" predicts p[4] and user "b" predicts p[3]. Ordering by UserId lists a then
            // b, so the expected points are [10, 0].
            db.Predictions.AddRange(
                new Prediction { Id = Guid.NewGuid(), UserId = "a", MatchId = quarter, TournamentId = cup.Id, Category = Singles, PredictedWinnerPlayerProfileId = p[4], CreatedAt = DateTime.UtcNow },
                new Prediction { Id = Guid.NewGuid(), UserId = "b", MatchId = quarter, TournamentId = cup.Id, Category = Singles, PredictedWinnerPlayerProfileId = p[3], CreatedAt = DateTime.UtcNow });
            return db.SaveChanges();
        });

        // p[0] is not seated in this match, so naming p[0] as winner is refused.
        var outsider = await Result(cup.Token, quarter, p[0]);
        var recorded = await Result(cup.Token, quarter, p[4], "4-6 6-7");

        Assert.Equal("Winner must be a player in this match.", await Message(outsider));
        Assert.Equal("Player5", (await Data(recorded)).GetProperty("result").GetProperty("winnerName").GetString());
        // Slot 1 feeds round 2 slot 0 on side 2. p[4] joins p[0], who already sits on side 1 after
        // the bye.
        Assert.Equal([(1, p[0]), (2, p[4])], Seats(At(await Draw(cup, cup.Singles), 2, 0)));
        var points = _factory.WithDb(db => db.Predictions.Where(x => x.MatchId == quarter).OrderBy(x => x.UserId).Select(x => x.PointsEarned).ToList());
        Assert.Equal([10, 0], points);
    }

    [Fact]
    public async Task ClearResult_TakesBackAdvancedWinner_RefusesOtherOrganizer()
    {
        var cup = await NewCup();
        var p = await Players(6);
        var quarter = Id(At(await Knockout(cup, p), 1, 1));
        // p[3] wins and is moved into round 2 slot 0 on side 2.
        await Result(cup.Token, quarter, p[3]);

        var other = await _client.Send(HttpMethod.Delete, $"/api/matches/{quarter}/result", await NewOrganizer());
        // Clearing by the owner resets the match to status 0 with no result.
        var cleared = await _client.Send(HttpMethod.Delete, $"/api/matches/{quarter}/result", cup.Token);

        Assert.Equal("Access denied.", await Message(other));
        var data = await Data(cleared);
        Assert.Equal(0, data.GetProperty("status").GetInt32());
        Assert.Equal(JsonValueKind.Null, data.GetProperty("result").ValueKind);
        // The advanced winner is taken back out, leaving only p[0] from the bye.
        Assert.Equal([(1, p[0])], Seats(At(await Draw(cup, cup.Singles), 2, 0)));
    }

    [Fact]
    public async Task Delete_ByOwner_RefusesOtherOrganizer()
    {
        var cup = await NewCup();
        var p = await Players(2);
        var id = await NewMatch(cup, p[0], p[1]);

        // The other organizer's delete is refused first, so the match still exists for the owner's
        // delete.
        var other = await _client.Send(HttpMethod.Delete, $"/api/matches/{id}", await NewOrganizer());
        var deleted = await _client.Send(HttpMethod.Delete, $"/api/matches/{id}", cup.Token);

        Assert.Equal("Access denied.", await Message(other));
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        // After the delete, the match id returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/api/matches/{id}")).StatusCode);
    }

    [Fact]
    public async Task GenerateDraw_Knockout_SixPlayersFillEightWithTwoByesForTopSeeds_RefusesOnePlayer()
    {
        var cup = await NewCup();
        var p = await Players(6);

        // Six players fill an eight-slot bracket: 4 quarter finals, 2 semi finals and a final, 7
        // matches in round order. Seeds 1 and 2 (p[0], p[1]) get the byes, scored "BYE", and are
        // already seated in round 2. The others are paired p[3] against p[4] and p[2] against
        // p[5].
        var draw = await Knockout(cup, p);
        // A single player is refused even without useByes.
        var one = await _client.Send(HttpMethod.Post, $"/api/matches/tournaments/{cup.Id}/draw", cup.Token,
            new { type = "Knockout", eventId = cup.Singles, players = DrawPlayers(p.Take(1)) });

        Assert.Equal(["Quarter Final", "Quarter Final", "Quarter Final", "Quarter Final", "Semi Final", "Semi Final", "Final"],
            draw.Select(m => m.GetProperty("round").GetString()));
        Assert.Equal([(1, p[0])], Seats(At(draw, 1, 0)));
        Assert.Equal("BYE", At(draw, 1, 0).GetProperty("result").GetProperty("score").GetString());
        Assert.Equal([(1, p[3]), (2, p[4])], Seats(At(draw, 1, 1)));
        Assert.Equal([(1, p[1])], Seats(At(draw, 1, 2)));
        Assert.Equal([(1, p[2]), (2, p[5])], Seats(At(draw, 1, 3)));
        Assert.Equal([(1, p[0])], Seats(At(draw, 2, 0)));
        Assert.Equal([(1, p[1])], Seats(At(draw, 2, 1)));
        Assert.Equal("Add at least two players to the draw.", await Message(one));
    }

    [Fact]
    public async Task GetDraw_ListsEventDraw_OtherEventEmpty()
    {
        var cup = await NewCup();
        var p = await Players(2);
        // Two players need only one match, so the singles draw is just a final.
        await Knockout(cup, p);

        var singles = await Draw(cup, cup.Singles);
        var doubles = await Draw(cup, cup.Doubles);

        Assert.Equal("Final", Assert.Single(singles).GetProperty("round").GetString());
        // The draw was made only for the singles event, so the doubles event has no matches.
        Assert.Empty(doubles);
    }

    [Fact]
    public async Task GenerateDraw_RoundRobin_FromSubscribers_RefusesRegeneration()
    {
        var cup = await NewCup();
        // Each player subscribes to the singles event with their own token. The draw request below
        // then sends no players list.
        for (var i = 1; i <= 4; i++)
        {
            var (_, _, token) = await Register($"Sub{i}");
            await _client.Send(HttpMethod.Post, $"/api/tournaments/{cup.Id}/subscribe", token, new { entries = new[] { new { competitionCategory = Singles } } });
        }
        var body = new { type = "RoundRobin", eventId = cup.Singles };

        var created = await _client.Send(HttpMethod.Post, $"/api/matches/tournaments/{cup.Id}/draw", cup.Token, body);
        var again = await _client.Send(HttpMethod.Post, $"/api/matches/tournaments/{cup.Id}/draw", cup.Token, body);

        var groups = (await Data(created)).EnumerateArray().Where(m => m.GetProperty("drawStage").GetString() == "group").ToList();
        // Four players in one group play every pair once: 4 × 3 / 2 = 6 matches, all in group "1".
        Assert.Equal(6, groups.Count);
        Assert.All(groups, m => Assert.Equal("1", m.GetProperty("groupCode").GetString()));
        Assert.Equal(4, groups.SelectMany(Seats).Select(s => s.Player).Distinct().Count());
        // The second request sends no replaceExisting, so an existing draw is not generated again.
        Assert.False((await Body(again)).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task GenerateDraw_AgainWithoutAPlayer_DropsTheirSubscription()
    {
        var cup = await NewCup();
        var entrants = new List<Guid>();
        for (var i = 1; i <= 3; i++)
        {
            var (_, profileId, token) = await Register($"Entrant{i}");
            entrants.Add(profileId);
            await _client.Send(HttpMethod.Post, $"/api/tournaments/{cup.Id}/subscribe", token, new { entries = new[] { new { competitionCategory = Singles } } });
        }
        await Knockout(cup, entrants);

        // Regenerates with replaceExisting and only the first two entrants. The subscriber list
        // then shows only those two, so the third entrant's subscription was removed.
        var again = await _client.Send(HttpMethod.Post, $"/api/matches/tournaments/{cup.Id}/draw", cup.Token,
            new { type = "Knockout", eventId = cup.Singles, replaceExisting = true, players = DrawPlayers(entrants.Take(2)) });

        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
        var subscribers = await Data(await _client.GetAsync($"/api/tournaments/{cup.Id}/subscribers"));
        Assert.Equal(["Entrant1", "Entrant2"], subscribers.EnumerateArray().Select(x => x.GetProperty("fullNameAr").GetString()));
    }

    [Fact]
    public async Task EnrollDrawPlayers_SubscribesPlayersGuestsAndPartners_DoublesDrawShowsTeams_RefusesMissingEventAndHalfTeam()
    {
        var cup = await NewCup();
        var p = await Players(3);
        var url = $"/api/matches/tournaments/{cup.Id}/draw/entrants";

        // Guid.Empty counts as no event chosen and is refused.
        var noEvent = await _client.Send(HttpMethod.Post, url, cup.Token, new { eventId = Guid.Empty, players = DrawPlayers(p) });
        // A doubles entry with no partner is half a team and is refused.
        var halfTeam = await _client.Send(HttpMethod.Post, url, cup.Token, new { eventId = cup.Doubles, players = DrawPlayers(p.Take(1)) });
        // A singles entry can be a guest given only by name, with no profile id.
        var singles = await _client.Send(HttpMethod.Post, url, cup.Token, new { eventId = cup.Singles, players = new object[] { new { playerProfileId = p[0] }, new { guestName = "Guest Ali" } } });
        // Teams are a registered pair (p[1] with p[2]) and a registered player (p[0]) with a guest
        // partner.
        var doubles = await _client.Send(HttpMethod.Post, url, cup.Token, new
        {
            eventId = cup.Doubles,
            players = new object[] { new { playerProfileId = p[1], partnerPlayerProfileId = p[2] }, new { playerProfileId = p[0], partnerGuestName = "Guest Omar" } }
        });
        // No players are sent, so the doubles draw is built from the teams enrolled above. Two
        // teams make a single final.
        var draw = await _client.Send(HttpMethod.Post, $"/api/matches/tournaments/{cup.Id}/draw", cup.Token, new { type = "Knockout", eventId = cup.Doubles });

        Assert.Equal("اختر المسابقة أولًا.", await Message(noEvent));
        Assert.Equal("في الزوجي أضف فريقًا كاملًا: مسجّلان، أو مسجّل+ضيف، أو ضيفان.", await Message(halfTeam));
        Assert.True((await Data(singles)).GetBoolean());
        Assert.True((await Data(doubles)).GetBoolean());
        // Joins subscriptions to users and formats each row as "category:FullName", sorted
        // ordinally. A guest such as "Guest Ali" is expected to appear through a user row of its
        // own.
        var rows = _factory.WithDb(db => db.TournamentSubscriptions.Where(s => s.TournamentId == cup.Id)
            .Join(db.Users, s => s.UserId, u => u.Id, (s, u) => s.CompetitionCategory + ":" + u.FullName).ToList()).Order(StringComparer.Ordinal);
        // Four rows, one per entry: the team's first player (Player2 for p[1], Player1 for p[0]).
        // The partners Player3 and Guest Omar have no rows of their own.
        Assert.Equal([$"{Doubles}:Player1", $"{Doubles}:Player2", $"{Singles}:Guest Ali", $"{Singles}:Player1"], rows);
        var final = Assert.Single((await Data(draw)).EnumerateArray());
        Assert.True(final.GetProperty("isDoubles").GetBoolean());
        // Ordering by a bool puts false first, so the Player1 team comes last whatever order the
        // API returns.
        Assert.Equal(["Player2 / Player3", "Player1 / Guest Omar"],
            final.GetProperty("doublesTeamNames").EnumerateArray().Select(n => n.GetString()).OrderBy(n => n!.StartsWith("Player1")));
    }

    /// <summary>
    /// Draws a round robin from an explicit players list and keeps only the group-stage matches.
    /// </summary>
    private async Task<List<JsonElement>> GroupDraw(Cup cup, List<Guid> players)
        => (await Data(await _client.Send(HttpMethod.Post, $"/api/matches/tournaments/{cup.Id}/draw", cup.Token,
            new { type = "RoundRobin", eventId = cup.Singles, players = DrawPlayers(players) }))).EnumerateArray()
            .Where(m => m.GetProperty("drawStage").GetString() == "group").ToList();

    /// <summary>Records each group match's result from <paramref name="results"/>, keyed by either order of its two players.</summary>
    private async Task PlayGroup(Cup cup, List<JsonElement> groups, Dictionary<(Guid, Guid), (Guid Winner, int Games, int Lost)> results)
    {
        foreach (var match in groups)
        {
            var seats = Seats(match);
            // Looks the pair up in seat order first, then reversed. If neither order is a key, the
            // dictionary indexer throws.
            var (winner, games, lost) = results.TryGetValue((seats[0].Player, seats[1].Player), out var r) ? r : results[(seats[1].Player, seats[0].Player)];
            // Writes the score from side 1's view. For (a, b) = (b, 7, 6) with a on side 1, the
            // score is "6-7".
            await Result(cup.Token, Id(match), winner, winner == seats[0].Player ? $"{games}-{lost}" : $"{lost}-{games}");
        }
    }

    [Fact]
    public async Task KnockoutFromGroups_SeatsGroupWinnerByHeadToHead_RefusedWhileGroupsUnfinished()
    {
        var cup = await NewCup();
        var p = await Players(4);
        var (a, b, c, d) = (p[0], p[1], p[2], p[3]);
        var groups = await GroupDraw(cup, p);
        var url = $"/api/matches/tournaments/{cup.Id}/draw/knockout-from-groups?eventId={cup.Singles}";
        // A and B both win twice; B beat A, though A has the better game difference.
        var results = new Dictionary<(Guid, Guid), (Guid Winner, int Games, int Lost)>
        {
            // Game difference: A 18-7 = +11 (6-7, 6-0, 6-0), B 17-16 = +1 (7-6, 4-6, 6-4), so only
            // head-to-head puts B first.
            [(a, b)] = (b, 7, 6), [(a, c)] = (a, 6, 0), [(a, d)] = (a, 6, 0),
            [(b, c)] = (c, 6, 4), [(b, d)] = (b, 6, 4), [(c, d)] = (d, 6, 4),
        };

        // Asked for before any group result is recorded, so it is refused with the message checked
        // below.
        var unfinished = await _client.Send(HttpMethod.Post, url, cup.Token);
        await PlayGroup(cup, groups, results);
        var built = await _client.Send(HttpMethod.Post, url, cup.Token);

        Assert.Equal("ما زالت هناك مباريات مجموعات لم تنتهِ. أكمل كل المجموعات أولًا.", await Message(unfinished));
        var draw = (await Data(built)).EnumerateArray().ToArray();
        // The group winner B sits alone in round 1 slot 0 and A in slot 3. The side 1 label names
        // the group.
        Assert.Equal([(1, b)], Seats(At(draw, 1, 0)));
        Assert.Equal([(1, a)], Seats(At(draw, 1, 3)));
        Assert.Equal("أول مجموعة 1", At(draw, 1, 0).GetProperty("side1Label").GetString());
    }

    [Fact]
    public async Task KnockoutFromGroups_ThreeWayTieGoesToGameDifference_AndClearingAGroupResultKeepsTheBracket()
    {
        var cup = await NewCup();
        var p = await Players(4);
        var (a, b, c, d) = (p[0], p[1], p[2], p[3]);
        var groups = await GroupDraw(cup, p);
        // Saves a custom order-of-play slot for the first knockout match before the bracket from
        // the groups exists.
        await _client.Send(HttpMethod.Put, $"/api/matches/tournaments/{cup.Id}/events/{cup.Singles}/order-of-play", cup.Token,
            new { preset = "custom", slots = new[] { new { bracketRound = 1, slotIndex = 0, time = "10:00", courtNumber = 1 } } });
        // A, B and C beat each other in a circle and all beat D; A has the best game difference, then C.
        var results = new Dictionary<(Guid, Guid), (Guid Winner, int Games, int Lost)>
        {
            // Game difference: A 16-10 = +6, C 16-14 = +2, B 12-14 = -2. A and C are placed first
            // and second.
            [(a, b)] = (a, 6, 0), [(b, c)] = (b, 6, 4), [(a, c)] = (c, 6, 4),
            [(a, d)] = (a, 6, 4), [(b, d)] = (b, 6, 4), [(c, d)] = (c, 6, 4),
        };
        await PlayGroup(cup, groups, results);

        var built = await _client.Send(HttpMethod.Post, $"/api/matches/tournaments/{cup.Id}/draw/knockout-from-groups?eventId={cup.Singles}", cup.Token);
        // Clears the first group match's result after the bracket is built. The re-read draw must
        // still show A against C.
        await _client.Send(HttpMethod.Delete, $"/api/matches/{Id(groups[0])}/result", cup.Token);

        Assert.Equal([(1, a), (2, c)], Seats(At((await Data(built)).EnumerateArray().ToArray(), 1, 0)));
        Assert.Equal([(1, a), (2, c)], Seats(At(await Draw(cup, cup.Singles), 1, 0)));
    }

    [Fact]
    public async Task SyncKnockout_ReturnsDraw_RefusesOtherOrganizer()
    {
        var cup = await NewCup();
        var p = await Players(4);
        await Knockout(cup, p);
        var url = $"/api/matches/tournaments/{cup.Id}/draw/sync-knockout?eventId={cup.Singles}";

        var synced = await _client.Send(HttpMethod.Post, url, cup.Token);
        var other = await _client.Send(HttpMethod.Post, url, await NewOrganizer());

        // A four-player knockout has two semi finals and a final, 3 matches in all.
        Assert.Equal(3, (await Data(synced)).GetArrayLength());
        Assert.Equal("Access denied.", await Message(other));
    }

    [Fact]
    public async Task OrderOfPlay_PresetAndMatchSheet_PlaceKnockoutOnCourts_RefuseOtherOrganizerAndEmptySheet()
    {
        var cup = await NewCup();
        var courts = _factory.WithDb(db =>
        {
            // Courts are numbered 1, 2 and 6, and the map is keyed by number so assertions can
            // look up ids by court number.
            var list = new[] { 1, 2, 6 }.Select(n => new Court { Id = Guid.NewGuid(), Name = $"Court {n}", Number = n, IsActive = true }).ToList();
            db.Courts.AddRange(list);
            db.SaveChanges();
            return list.ToDictionary(c => c.Number, c => c.Id);
        });
        // Eight players fill the bracket with no byes. Slot 0 of round 1 is the first quarter
        // final.
        var firstQuarter = Id(At(await Knockout(cup, await Players(8)), 1, 0));
        var url = $"/api/matches/tournaments/{cup.Id}/events/{cup.Singles}/order-of-play";
        // Applies the saved order of play to the event's matches and returns the resulting draw.
        async Task<JsonElement[]> Apply() => (await Data(await _client.Send(HttpMethod.Post, $"{url}/apply", cup.Token))).EnumerateArray().ToArray();

        // The plus30 preset returns its slots and takes its knockout date 2035-05-03 from the
        // tournament's end date.
        var preset = await _client.Send(HttpMethod.Post, $"{url}/preset/plus30", cup.Token);
        var afterPreset = await Apply();
        var other = await _client.Send(HttpMethod.Put, url, await NewOrganizer(), new { preset = "custom" });
        // A cell keyed by match id puts the first quarter final on court 2 at 10:30. The apply
        // below then sets exactly that.
        var sheet = await _client.Send(HttpMethod.Put, url, cup.Token, new
        {
            preset = "custom",
            cells = new[] { new { matchId = firstQuarter, court = 2, time = "10:30", when = "start" } }
        });
        var afterSheet = await Apply();
        // Cells can also be keyed by round, column and a match code. The read below returns the
        // stored code "SF1".
        var teamSheet = await _client.Send(HttpMethod.Put, url, cup.Token, new
        {
            preset = "custom",
            cells = new[] { new { round = 1, column = 0, kind = "match", matchCode = "SF1", scheduledAt = "2035-05-03T10:00:00" } }
        });
        var read = await _client.GetAsync(url);
        // Saves an empty custom template, so the apply after it is refused.
        await _client.Send(HttpMethod.Put, url, cup.Token, new { preset = "custom" });
        var empty = await _client.Send(HttpMethod.Post, $"{url}/apply", cup.Token);

        var presetData = await Data(preset);
        Assert.Equal("plus30", presetData.GetProperty("preset").GetString());
        Assert.Equal(11, presetData.GetProperty("slots").GetArrayLength());
        Assert.Equal("2035-05-03", presetData.GetProperty("knockoutDate").GetString());
        var secondQuarter = At(afterPreset, 1, 1);
        // With plus30 applied, the second quarter final lands at 13:00 on 2035-05-03, on court 6.
        Assert.Equal(new DateTime(2035, 5, 3, 13, 0, 0), secondQuarter.GetProperty("scheduledAt").GetDateTime());
        Assert.Equal(courts[6], secondQuarter.GetProperty("courtId").GetGuid());
        Assert.Equal("Access denied.", await Message(other));
        Assert.Equal(HttpStatusCode.OK, sheet.StatusCode);
        Assert.Equal(new DateTime(2035, 5, 3, 10, 30, 0), At(afterSheet, 1, 0).GetProperty("scheduledAt").GetDateTime());
        Assert.Equal(courts[2], At(afterSheet, 1, 0).GetProperty("courtId").GetGuid());
        Assert.Equal("تم حفظ Order of Play. تم تطبيق شيت Order of Play (1 جولة).", await Message(teamSheet));
        Assert.Equal("SF1", (await Data(read)).GetProperty("cells")[0].GetProperty("matchCode").GetString());
        Assert.Equal("قالب المواعيد فاضي.", await Message(empty));
    }

    [Fact]
    public async Task SwapAndPlace_MovePlayers_RefuseInvalidSide()
    {
        var cup = await NewCup();
        var p = await Players(7);
        // Only six players are drawn. p[6] stays outside the draw to be placed later.
        var draw = await Knockout(cup, p.Take(6).ToList());
        var (q1, q3) = (Id(At(draw, 1, 1)), Id(At(draw, 1, 3)));

        // Swaps side 2 of both matches: p[4] moves to slot 3 and p[5] to slot 1.
        var swapped = await _client.Send(HttpMethod.Post, "/api/matches/draw/swap", cup.Token, new { fromMatchId = q1, toMatchId = q3, fromSide = 2, toSide = 2 });
        // Side 3 has no player, so there is nothing to move and the swap is refused.
        var badSwap = await _client.Send(HttpMethod.Post, "/api/matches/draw/swap", cup.Token, new { fromMatchId = q1, toMatchId = q3, fromSide = 3, toSide = 3 });
        var badPlace = await _client.Send(HttpMethod.Post, "/api/matches/draw/place", cup.Token, new { matchId = q1, side = 3, playerProfileId = p[6] });
        // Placing p[6] on side 2 of slot 1 replaces p[5] there. Slot 3 keeps p[2] against p[4]
        // from the swap.
        var placed = await _client.Send(HttpMethod.Post, "/api/matches/draw/place", cup.Token, new { matchId = q1, side = 2, playerProfileId = p[6] });

        Assert.Equal([(1, p[3]), (2, p[5])], Seats(At((await Data(swapped)).EnumerateArray().ToArray(), 1, 1)));
        Assert.Equal("لا يوجد لاعب للتحريك.", await Message(badSwap));
        Assert.Equal("Side must be 1 or 2.", await Message(badPlace));
        var after = (await Data(placed)).EnumerateArray().ToArray();
        Assert.Equal([(1, p[3]), (2, p[6])], Seats(At(after, 1, 1)));
        Assert.Equal([(1, p[2]), (2, p[4])], Seats(At(after, 1, 3)));
        // After the swap and placement, the tournament still holds singles subscriptions.
        Assert.True(_factory.WithDb(db => db.TournamentSubscriptions.Any(s => s.TournamentId == cup.Id && s.CompetitionCategory == Singles)));
    }

    [Fact]
    public async Task ReplacePlayer_ReplacesSeatsAndWins_RefusesSamePlayer()
    {
        var cup = await NewCup();
        var p = await Players(5);
        // Four players with p[0] in round 1 slot 0. p[4] stays outside the draw as the
        // replacement.
        var draw = await Knockout(cup, p.Take(4).ToList());
        var url = $"/api/matches/tournaments/{cup.Id}/replace-player";

        // Replacing a player with the same player is refused.
        var same = await _client.Send(HttpMethod.Post, url, cup.Token, new { fromPlayerProfileId = p[0], toPlayerProfileId = p[0], eventId = cup.Singles });
        // The result is recorded before the replacement, so p[0] has already advanced into round
        // 2.
        await Result(cup.Token, Id(At(draw, 1, 0)), p[0]);
        var replaced = await _client.Send(HttpMethod.Post, url, cup.Token, new { fromPlayerProfileId = p[0], toPlayerProfileId = p[4], eventId = cup.Singles });

        Assert.Equal("نفس اللاعب — مفيش حاجة تتبدل.", await Message(same));
        var body = await Body(replaced);
        // The count of 2 covers the round 1 match and the round 2 match that p[0] had reached.
        Assert.Equal("تم استبدال اللاعب في 2 مباراة.", body.GetProperty("message").GetString());
        var after = body.GetProperty("data").EnumerateArray().ToArray();
        Assert.Equal(p[4], Seats(At(after, 1, 0))[0].Player);
        // The recorded win also moves to the replacement, not only the seats.
        Assert.Equal(p[4], At(after, 1, 0).GetProperty("result").GetProperty("winnerPlayerProfileId").GetGuid());
        Assert.Equal([(1, p[4])], Seats(At(after, 2, 0)));
    }

    [Fact]
    public async Task SetAvailability_NoShowGivesWalkoverAndAdvancesOpponent_RefusesUnknownValue()
    {
        var cup = await NewCup();
        var p = await Players(6);
        var quarter = Id(At(await Knockout(cup, p), 1, 1));
        var url = $"/api/matches/{quarter}/availability";

        // Only Active, NoShow and Withdrew are accepted.
        var unknown = await _client.Send(HttpMethod.Post, url, cup.Token, new { playerProfileId = p[3], availability = "Maybe" });
        // Marking p[3] as a no-show finishes the match as status 2 with score "W/O" and gives the
        // win to the opponent p[4].
        var noShow = await _client.Send(HttpMethod.Post, url, cup.Token, new { playerProfileId = p[3], availability = "NoShow" });

        Assert.Equal("Availability must be Active, NoShow, or Withdrew.", await Message(unknown));
        var data = await Data(noShow);
        Assert.Equal(2, data.GetProperty("status").GetInt32());
        Assert.Equal("W/O", data.GetProperty("result").GetProperty("score").GetString());
        Assert.Equal(p[4], data.GetProperty("result").GetProperty("winnerPlayerProfileId").GetGuid());
        // The walkover advances p[4] into round 2 slot 0 on side 2, next to p[0].
        Assert.Equal([(1, p[0]), (2, p[4])], Seats(At(await Draw(cup, cup.Singles), 2, 0)));

        // A walkover whose next match was deleted goes into the new match made for it.
        await _client.Send(HttpMethod.Delete, $"/api/matches/{Id(At(await Draw(cup, cup.Singles), 2, 1))}", cup.Token);
        // Round 2 slot 1 was deleted just before, so p[2]'s walkover in slot 3 needs a new next
        // match.
        await _client.Send(HttpMethod.Post, $"/api/matches/{Id(At(await Draw(cup, cup.Singles), 1, 3))}/availability", cup.Token, new { playerProfileId = p[5], availability = "NoShow" });
        // The new round 2 slot 1 holds only p[2] on side 2. p[1], seated there by the bye, is not
        // carried into it.
        Assert.Equal([(2, p[2])], Seats(At(await Draw(cup, cup.Singles), 2, 1)));
    }
}
