/*
 * Drives the player profile, prediction, profile-summary and follow endpoints over HTTP through
 * the shared factory's client. NewPlayer is the common setup: it registers a unique email,
 * approves the user through the factory, logs in, and reads the caller's own profile, returning
 * the user id, profile id and bearer token together. Admin-only calls use the token from
 * AdminToken. Most tests send all their requests first and assert at the end, so the order of the
 * requests, not of the asserts, decides what state each assertion sees.
 */
using System.Net;
using System.Text.Json;

namespace DorlaLio.Tests;

public class PlayerPredictionTests : IClassFixture<DorlaLioFactory>
{
    /// <summary>
    /// The same value is used as the tournament category, the entry and prediction category, and
    /// the one category the open-tournaments listing is expected to report.
    /// </summary>
    private const string Singles = "فردي رجال";

    private readonly DorlaLioFactory _factory;
    private readonly HttpClient _client;

    public PlayerPredictionTests(DorlaLioFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// UserId and ProfileId are different identifiers. Predictions and the leaderboard report the
    /// user id, while entries, matches and follows take the profile id.
    /// </summary>
    private record Player(string UserId, Guid ProfileId, string Token);

    /// <summary>A self-registered, approved player (registration gives the profile), logged in.</summary>
    private async Task<Player> NewPlayer(string name)
    {
        // Every call uses a new email, because all tests in the class share one factory and its
        // database.
        var email = $"{Guid.NewGuid():N}@example.com";
        var userId = await _client.Register(email, name);
        _factory.Approve(userId);
        var token = await _client.Token(email);
        // Self-registration already creates the profile, so this read succeeds right away and
        // supplies the profile id.
        var me = await Data(await _client.Send(HttpMethod.Get, "/api/players/me", token));
        return new Player(userId, me.GetProperty("id").GetGuid(), token);
    }

    [Fact]
    public async Task CreateProfile_ForUserWithoutOne_RefusedForSelfRegisteredPlayer()
    {
        var registered = await NewPlayer("Registered Player");
        var admin = await _client.AdminToken();
        var created = await _client.Send(HttpMethod.Post, "/api/admin/users", admin,
            new { email = "plain.user@example.com", password = "secret1", fullName = "Plain User", role = "User", isActive = true });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var plain = await _client.Token("plain.user@example.com");

        var before = await _client.Send(HttpMethod.Get, "/api/players/me", plain);
        var create = await _client.Send(HttpMethod.Post, "/api/players", plain, new { ranking = 42, country = "EG", bio = "Lefty", gender = "Male" });
        // A player who registered, and so already has a profile, must be refused a second one.
        var again = await _client.Send(HttpMethod.Post, "/api/players", registered.Token, new { ranking = 1, country = "EG" });
        var me = await Data(await _client.Send(HttpMethod.Get, "/api/players/me", plain));
        // The search runs without a token. The single-item assertion depends on no other player
        // name in this class containing "Plain".
        var list = await Data(await _client.GetAsync("/api/players?search=Plain"));

        Assert.Equal(HttpStatusCode.NotFound, before.StatusCode);
        Assert.Equal(HttpStatusCode.OK, create.StatusCode);
        Assert.Equal((await Data(create)).GetProperty("id").GetGuid(), me.GetProperty("id").GetGuid());
        // fullName comes from the user account, not from the create request, which never sends it.
        Assert.Equal(("Plain User", 42, "Lefty"), (me.GetProperty("fullName").GetString(), me.GetProperty("ranking").GetInt32(), me.GetProperty("bio").GetString()));
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Equal("Player profile already exists.", Message(await Body(again)));
        Assert.Equal(["Plain User"], list.GetProperty("items").EnumerateArray().Select(p => p.GetProperty("fullName").GetString()));
    }

    [Fact]
    public async Task UpdateProfile_ByOwnerAndAdmin_RefusesOtherPlayerAndUnknownId()
    {
        var owner = await NewPlayer("Owner");
        var other = await NewPlayer("Other");
        var url = $"/api/players/{owner.ProfileId}";

        var byOwner = await _client.Send(HttpMethod.Put, url, owner.Token, new { ranking = 12, country = "EG", bio = "Right-handed" });
        var byOther = await _client.Send(HttpMethod.Put, url, other.Token, new { ranking = 1, country = "XX" });
        // The profile is read between the owner's and the admin's updates so that each change can
        // be checked separately.
        var ownerView = await Data(await _client.GetAsync(url));
        var byAdmin = await _client.Send(HttpMethod.Put, url, await _client.AdminToken(), new { ranking = 11, country = "EG", bio = "Fixed by admin" });
        // The owner's own token is used, so the failure comes from the unknown id, not from access
        // rules.
        var unknown = await _client.Send(HttpMethod.Put, $"/api/players/{Guid.NewGuid()}", owner.Token, new { ranking = 1, country = "EG" });
        var final = await Data(await _client.GetAsync(url));

        Assert.Equal(HttpStatusCode.OK, byOwner.StatusCode);
        Assert.Equal((12, "Right-handed"), (ownerView.GetProperty("ranking").GetInt32(), ownerView.GetProperty("bio").GetString()));
        // A non-owner is refused with BadRequest and a message, not with a 403.
        Assert.Equal(HttpStatusCode.BadRequest, byOther.StatusCode);
        Assert.Equal("Access denied.", Message(await Body(byOther)));
        Assert.Equal(HttpStatusCode.OK, byAdmin.StatusCode);
        Assert.Equal((11, "Fixed by admin"), (final.GetProperty("ranking").GetInt32(), final.GetProperty("bio").GetString()));
        Assert.Equal("Player not found.", Message(await Body(unknown)));
    }

    [Fact]
    public async Task Predictions_OnPublishedTournament_ScoredAtFinalize_AndLeaderboardListsThem()
    {
        var admin = await _client.AdminToken();
        var champion = await NewPlayer("Champion");
        var runnerUp = await NewPlayer("Runner Up");
        var fan = await NewPlayer("Fan");
        var doubter = await NewPlayer("Doubter");
        var created = await _client.Send(HttpMethod.Post, "/api/tournaments", admin,
            new { name = "Prediction Cup", description = "d", startDate = "2035-05-01", endDate = "2035-05-07", location = "Cairo", tournamentType = "فردي", category = Singles });
        var tournament = (await Data(created)).GetProperty("id").GetGuid();
        var entries = $"/api/predictions/tournaments/{tournament}/entries";
        // Only the champion's entry id is kept; it is later used both as the predicted entry and
        // as the finalize argument.
        var entry = (await Data(await _client.Send(HttpMethod.Post, entries, admin, new { category = Singles, playerProfileIds = new[] { champion.ProfileId } }))).GetProperty("id").GetGuid();
        await _client.Send(HttpMethod.Post, entries, admin, new { category = Singles, playerProfileIds = new[] { runnerUp.ProfileId } });
        // A player adding an entry is rejected with Forbidden, unlike the validation failures
        // elsewhere, which come back as BadRequest.
        var byPlayer = await _client.Send(HttpMethod.Post, entries, fan.Token, new { category = Singles, playerProfileIds = new[] { fan.ProfileId } });

        var open = await Data(await _client.GetAsync("/api/predictions/tournaments"));
        var players = await Data(await _client.GetAsync($"/api/predictions/tournaments/{tournament}/players"));
        // The fan predicts by entry id, while the second attempt and the doubter's use a player
        // profile id, so both forms are accepted.
        var made = await _client.Send(HttpMethod.Post, "/api/predictions", fan.Token, new { tournamentId = tournament, category = Singles, predictedEntryId = entry });
        // This is refused even though it names a different winner in a different form: one
        // prediction is allowed per user per tournament category.
        var twice = await _client.Send(HttpMethod.Post, "/api/predictions", fan.Token, new { tournamentId = tournament, category = Singles, predictedWinnerPlayerProfileId = runnerUp.ProfileId });
        await _client.Send(HttpMethod.Post, "/api/predictions", doubter.Token, new { tournamentId = tournament, category = Singles, predictedWinnerPlayerProfileId = runnerUp.ProfileId });
        var prediction = await Data(made);
        var id = prediction.GetProperty("id").GetGuid();
        var mine = await Data(await _client.Send(HttpMethod.Get, "/api/predictions/mine", fan.Token));
        // Another user's prediction comes back as NotFound rather than Forbidden.
        var someoneElse = await _client.Send(HttpMethod.Get, $"/api/predictions/{id}", doubter.Token);
        // Calling finalize without championEntryId must fail with "Champion is required."
        var noChampion = await _client.Send(HttpMethod.Post, $"/api/predictions/tournaments/{tournament}/finalize", admin);
        // Worked numbers: there are two predictions, and only the fan picked the champion. So
        // totalPredictions is 2, correctCount is 1, the fan gets 10 points and the doubter 0.
        var results = await Data(await _client.Send(HttpMethod.Post, $"/api/predictions/tournaments/{tournament}/finalize?championEntryId={entry}", admin));
        var scored = await Data(await _client.Send(HttpMethod.Get, $"/api/predictions/{id}", fan.Token));
        // No other test in this class makes predictions, so the leaderboard should list exactly
        // the fan (10) followed by the doubter (0).
        var leaderboard = await Data(await _client.GetAsync("/api/players/leaderboard"));

        Assert.Equal(HttpStatusCode.Forbidden, byPlayer.StatusCode);
        var listed = Assert.Single(open.EnumerateArray(), t => t.GetProperty("id").GetGuid() == tournament);
        Assert.Equal([Singles], listed.GetProperty("categories").EnumerateArray().Select(c => c.GetString()));
        Assert.Equal(["Champion", "Runner Up"], players.EnumerateArray().Select(p => p.GetProperty("fullName").GetString()));
        Assert.Equal("Champion", prediction.GetProperty("predictedWinnerName").GetString());
        Assert.Equal("You already predicted this tournament category.", Message(await Body(twice)));
        Assert.Equal(id, Assert.Single(mine.EnumerateArray()).GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.NotFound, someoneElse.StatusCode);
        Assert.Equal("Champion is required.", Message(await Body(noChampion)));
        Assert.Equal(("Champion", 2, 1), (results.GetProperty("championName").GetString(), results.GetProperty("totalPredictions").GetInt32(), results.GetProperty("correctCount").GetInt32()));
        Assert.Equal(fan.UserId, Assert.Single(results.GetProperty("winners").EnumerateArray()).GetProperty("userId").GetString());
        Assert.Equal(10, scored.GetProperty("pointsEarned").GetInt32());
        Assert.Equal([(fan.UserId, 10), (doubter.UserId, 0)],
            leaderboard.GetProperty("items").EnumerateArray().Select(e => (e.GetProperty("userId").GetString(), e.GetProperty("totalPoints").GetInt32())));
    }

    [Fact]
    public async Task ProfileSummary_ForLoggedInPlayer_CarriesTheirRecord()
    {
        var player = await NewPlayer("Summary Player");
        var opponent = await NewPlayer("Summary Opponent");
        var admin = await _client.AdminToken();
        var cup = (await Data(await _client.Send(HttpMethod.Post, "/api/tournaments", admin,
            new { name = "Summary Cup", description = "d", startDate = "2035-06-01", location = "Giza", tournamentType = "فردي", category = Singles }))).GetProperty("id").GetGuid();
        var match = (await Data(await _client.Send(HttpMethod.Post, "/api/matches", admin, new
        {
            tournamentId = cup, round = "Round 1", scheduledAt = "2035-06-01T10:00:00",
            players = new[] { new { playerProfileId = player.ProfileId, side = 1 }, new { playerProfileId = opponent.ProfileId, side = 2 } }
        }))).GetProperty("id").GetGuid();
        // Recording the winner by profile id gives this player one win and the opponent one loss.
        var result = await _client.Send(HttpMethod.Post, $"/api/matches/{match}/result", admin, new { winnerPlayerProfileId = player.ProfileId, score = "6-3", setsWonSide1 = 1 });
        Assert.Equal(HttpStatusCode.OK, result.StatusCode);

        var summary = await Data(await _client.Send(HttpMethod.Get, "/api/profile/summary", player.Token));
        var adminSummary = await Data(await _client.Send(HttpMethod.Get, "/api/profile/summary", admin));
        var anonymous = await _client.GetAsync("/api/profile/summary");
        var profile = summary.GetProperty("playerProfile");

        Assert.Equal(player.UserId, summary.GetProperty("user").GetProperty("id").GetString());
        Assert.Equal(player.ProfileId, profile.GetProperty("id").GetGuid());
        Assert.Equal((1, 0), (profile.GetProperty("wins").GetInt32(), profile.GetProperty("losses").GetInt32()));
        // The match just recorded is expected to be the only recent result.
        Assert.Equal(match, profile.GetProperty("recentResults").EnumerateArray().Single().GetProperty("matchId").GetGuid());
        Assert.Equal(JsonValueKind.Null, summary.GetProperty("organizerProfile").ValueKind);
        // The admin account has no player profile, so that part of its summary is null.
        Assert.Equal(JsonValueKind.Null, adminSummary.GetProperty("playerProfile").ValueKind);
        // A freshly created player follows nothing yet.
        Assert.Equal(0, summary.GetProperty("followingCount").GetInt32());
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task Follow_TournamentAndPlayer_ThenUnfollow()
    {
        var fan = await NewPlayer("Follower");
        var star = await NewPlayer("Star");
        var created = await _client.Send(HttpMethod.Post, "/api/tournaments", await _client.AdminToken(),
            new { name = "Followed Cup", description = "d", startDate = "2035-06-01", location = "Giza", tournamentType = "فردي", category = Singles });
        var tournament = (await Data(created)).GetProperty("id").GetGuid();
        // Each target is an entity type name followed by an id, used as the path for both the
        // follow check and the unfollow.
        var targets = new[] { $"Tournament/{tournament}", $"Player/{star.ProfileId}" };

        // Entity type 0 is a tournament and 1 is a player profile, as the pairs and the titles
        // asserted later show.
        foreach (var (type, id) in new[] { (0, tournament), (1, star.ProfileId) })
            Assert.Equal(HttpStatusCode.OK, (await _client.Send(HttpMethod.Post, "/api/follows", fan.Token, new { entityType = type, entityId = id })).StatusCode);
        var twice = await _client.Send(HttpMethod.Post, "/api/follows", fan.Token, new { entityType = 1, entityId = star.ProfileId });
        // An id that matches no player profile is rejected with "Item not found."
        var unknown = await _client.Send(HttpMethod.Post, "/api/follows", fan.Token, new { entityType = 1, entityId = Guid.NewGuid() });
        var follows = await Data(await _client.Send(HttpMethod.Get, "/api/follows", fan.Token));
        var before = new List<bool>();
        foreach (var target in targets)
            before.Add((await Data(await _client.Send(HttpMethod.Get, $"/api/follows/{target}", fan.Token))).GetBoolean());
        foreach (var target in targets)
            Assert.Equal(HttpStatusCode.OK, (await _client.Send(HttpMethod.Delete, $"/api/follows/{target}", fan.Token)).StatusCode);
        var after = new List<bool>();
        foreach (var target in targets)
            after.Add((await Data(await _client.Send(HttpMethod.Get, $"/api/follows/{target}", fan.Token))).GetBoolean());
        // Unfollowing something that is no longer followed gives BadRequest rather than success.
        var unfollowAgain = await _client.Send(HttpMethod.Delete, $"/api/follows/{targets[1]}", fan.Token);

        Assert.Equal("Already following this item.", Message(await Body(twice)));
        Assert.Equal("Item not found.", Message(await Body(unknown)));
        // The player, which was followed second, is listed first.
        Assert.Equal(["Star", "Followed Cup"], follows.EnumerateArray().Select(f => f.GetProperty("title").GetString()));
        Assert.Equal([true, true], before);
        Assert.Equal([false, false], after);
        Assert.Equal(HttpStatusCode.BadRequest, unfollowAgain.StatusCode);
        Assert.Equal("Follow not found.", Message(await Body(unfollowAgain)));
    }
}
