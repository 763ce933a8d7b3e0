/*
 * Integration tests for three things: startup creates exactly one first admin, GET /api/stats
 * counts only the rows that meet its live conditions, and POST /api/analytics/visit stores a
 * visitor once and ignores a short key. Each test sets up its rows either straight in the database
 * through the factory's WithDb or over HTTP with the shared client. It then reads the outcome back
 * from the JSON response or from the database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Tests;

/// <summary>
/// IClassFixture gives every test in this class the same factory instance, so rows one test adds
/// are still there when another test runs.
/// </summary>
public class FoundationTests : IClassFixture<DorlaLioFactory>
{
    private readonly DorlaLioFactory _factory;
    private readonly HttpClient _client;

    public FoundationTests(DorlaLioFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    [Fact]
    public void Start_OnFreshDatabase_CreatesSchemaAndFirstAdmin()
    {
        // Counts users that have both the factory's admin email and the role "Admin". Expecting
        // exactly 1 means startup must not seed a second copy of the same admin.
        var admins = _factory.WithDb(db => db.Users.Count(u => u.Email == DorlaLioFactory.AdminEmail && u.Role == "Admin"));
        Assert.Equal(1, admins);
    }

    [Fact]
    public async Task Stats_CountsWhatTheDatabaseHolds()
    {
        _factory.WithDb(db =>
        {
            var organizer = new OrganizerProfile { Id = Guid.NewGuid(), UserId = "organizer", CompanyName = "Club" };
            // Both tournaments are InProgress, but only this one's date window (yesterday to three
            // days ahead) contains now. The expected activeTournaments of 1 therefore depends on
            // the dates as well as the status.
            var running = new Tournament
            {
                Id = Guid.NewGuid(), Name = "Open", OrganizerProfileId = organizer.Id, Status = TournamentStatus.InProgress,
                StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(3)
            };
            var ended = new Tournament
            {
                Id = Guid.NewGuid(), Name = "Past", OrganizerProfileId = organizer.Id, Status = TournamentStatus.InProgress,
                StartDate = DateTime.UtcNow.AddDays(-9), EndDate = DateTime.UtcNow.AddDays(-5)
            };
            // Pairs of rows differ in one field each: one InProgress and one Scheduled match, one
            // active and one inactive court. Each counter below should therefore pick exactly one
            // of them.
            db.AddRange(organizer, running, ended,
                new Match { Id = Guid.NewGuid(), TournamentId = running.Id, Round = "R1", Status = MatchStatus.InProgress, ScheduledAt = DateTime.UtcNow },
                new Match { Id = Guid.NewGuid(), TournamentId = running.Id, Round = "R1", Status = MatchStatus.Scheduled, ScheduledAt = DateTime.UtcNow },
                new Court { Id = Guid.NewGuid(), Name = "Centre", IsActive = true },
                new Court { Id = Guid.NewGuid(), Name = "Closed", IsActive = false },
                new PlayerProfile { Id = Guid.NewGuid(), UserId = "player" });
            return db.SaveChanges();
        });

        var response = await _client.GetAsync("/api/stats");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The counters sit under a top-level "data" property, not at the root of the JSON.
        var data = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
        Assert.Equal(1, data.GetProperty("activeTournaments").GetInt32());
        Assert.Equal(1, data.GetProperty("liveMatches").GetInt32());
        Assert.Equal(1, data.GetProperty("registeredPlayers").GetInt32());
        Assert.Equal(1, data.GetProperty("courtsAvailable").GetInt32());
    }

    [Fact]
    public async Task Visit_IsRecordedOncePerVisitorWithinTheWindow_AndShortKeysAreIgnored()
    {
        // The "N" format gives 32 hex digits with no dashes, long enough to be stored, unlike the
        // five-character "short" key posted below.
        var key = Guid.NewGuid().ToString("N");
        for (var i = 0; i < 2; i++)
        {
            var response = await _client.PostAsJsonAsync("/api/analytics/visit", new { visitorKey = key, path = "/home" });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }
        // The status of this request is not asserted; the test only checks that no row with this
        // key is stored.
        await _client.PostAsJsonAsync("/api/analytics/visit", new { visitorKey = "short", path = "/home" });

        var visits = _factory.WithDb(db => db.SiteVisits.AsNoTracking().Where(v => v.VisitorKey == key || v.VisitorKey == "short").ToList());
        // One row in total means the second post with the same key inside the window added
        // nothing, and the short key added nothing either.
        var visit = Assert.Single(visits);
        Assert.Equal(key, visit.VisitorKey);
        Assert.Equal("/home", visit.Path);
    }
}
