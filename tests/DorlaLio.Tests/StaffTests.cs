/*
 * Covers the staff-role request flow: players ask to become court staff or organizers, admins
 * list, approve or reject those requests, and approved staff read their summary endpoints. Tests
 * mix HTTP calls through the shared client with direct database work through the factory's WithDb.
 * WithDb seeds courts, tournaments, matches and bookings, and lets assertions inspect assignments,
 * profiles and queued WhatsApp messages. Each test registers its own email and seeds fresh
 * entities because the class fixture shares one app and database. Requests name roles by the
 * integer value of UserRole, while responses report role and status as strings.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Tests;

public class StaffTests : IClassFixture<DorlaLioFactory>
{
    /// <summary>
    /// Request bodies carry the role as its enum number, so these constants keep the JSON in step
    /// with UserRole.
    /// </summary>
    private const int Organizer = (int)UserRole.Organizer;
    private const int CourtStaff = (int)UserRole.CourtStaff;

    private readonly DorlaLioFactory _factory;
    private readonly HttpClient _client;

    public StaffTests(DorlaLioFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>Registers a player; the account stays pending unless <paramref name="approve"/>.</summary>
    private async Task<string> Register(string email, bool approve = true, string? phone = null)
    {
        // Returns the new user's id. When approve is true the account is approved through the
        // factory instead of an HTTP call, so the player can then obtain a token.
        var userId = await _client.Register(email, "Staff Candidate", phone);
        if (approve)
            _factory.Approve(userId);
        return userId;
    }

    /// <summary>
    /// Fails unless the request is accepted with 200. The id is returned as a string because later
    /// tests compare it with string ids read from JSON.
    /// </summary>
    private async Task<string> CreateRequest(string token, object body)
    {
        var response = await _client.Send(HttpMethod.Post, "/api/staff-role-requests", token, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await Data(response)).GetProperty("id").GetString()!;
    }

    /// <summary>Two courts with bookings (today confirmed, today cancelled, later pending) and a tournament with an upcoming and a finished match.</summary>
    private (Guid CourtA, Guid CourtB, Guid Tournament) Seed()
    {
        // Every entity gets a fresh Guid and the tournament a random six-character suffix, so
        // repeated calls don't collide in the shared database. The court names "Court A" and
        // "Court B" do repeat across calls.
        return _factory.WithDb(db =>
        {
            // Bookings are placed relative to UTC midnight, so the 10:00 and 12:00 bookings fall
            // on today and the pending one two days later.
            var today = DateTime.UtcNow.Date;
            var owner = new OrganizerProfile { Id = Guid.NewGuid(), UserId = "owner", CompanyName = "Host", CreatedAt = DateTime.UtcNow };
            var tournament = new Tournament { Id = Guid.NewGuid(), Name = "Open " + Guid.NewGuid().ToString("N")[..6], OrganizerProfile = owner, StartDate = today, EndDate = today.AddDays(3), CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            var courts = new[] { "Court A", "Court B" }.Select((n, i) => new Court { Id = Guid.NewGuid(), Name = n, Number = i + 1, IsActive = true }).ToArray();
            db.Tournaments.Add(tournament);
            db.Courts.AddRange(courts);
            // Both matches are a day ahead, but only this Scheduled one is expected to count as
            // upcoming. The Completed one below checks that its status excludes it.
            db.Matches.Add(new Match { Id = Guid.NewGuid(), TournamentId = tournament.Id, Round = "R1", CodeMatch = "M1", ScheduledAt = DateTime.UtcNow.AddDays(1), Status = MatchStatus.Scheduled, CreatedAt = DateTime.UtcNow });
            db.Matches.Add(new Match { Id = Guid.NewGuid(), TournamentId = tournament.Id, Round = "R1", CodeMatch = "M2", ScheduledAt = DateTime.UtcNow.AddDays(1), Status = MatchStatus.Completed, CreatedAt = DateTime.UtcNow });
            db.Bookings.Add(new Booking { Id = Guid.NewGuid(), CourtId = courts[0].Id, UserId = "x", StartTime = today.AddHours(10), EndTime = today.AddHours(11), Status = BookingStatus.Confirmed, CreatedAt = DateTime.UtcNow });
            db.Bookings.Add(new Booking { Id = Guid.NewGuid(), CourtId = courts[0].Id, UserId = "x", StartTime = today.AddHours(12), EndTime = today.AddHours(13), Status = BookingStatus.Cancelled, CreatedAt = DateTime.UtcNow });
            db.Bookings.Add(new Booking { Id = Guid.NewGuid(), CourtId = courts[1].Id, UserId = "x", StartTime = today.AddDays(2), EndTime = today.AddDays(2).AddHours(1), Status = BookingStatus.Pending, CreatedAt = DateTime.UtcNow });
            // One SaveChanges writes everything added above, including the owner profile reached
            // through the tournament's navigation property.
            db.SaveChanges();
            return (courts[0].Id, courts[1].Id, tournament.Id);
        });
    }

    [Fact]
    public async Task Player_CreatesCourtStaffAndOrganizerRequests_AndSeesThem()
    {
        var (courtA, courtB, tournament) = Seed();
        await Register("req.player@example.com");
        var token = await _client.Token("req.player@example.com");

        await CreateRequest(token, new { requestedRole = CourtStaff, courtIds = new[] { courtA, courtB } });
        // The company name is padded with spaces; the listing is expected to return it trimmed.
        await CreateRequest(token, new { requestedRole = Organizer, tournamentIds = new[] { tournament }, companyName = " Lio Events " });
        var noCourts = await _client.Send(HttpMethod.Post, "/api/staff-role-requests", token, new { requestedRole = CourtStaff });
        var mine = await Data(await _client.Send(HttpMethod.Get, "/api/staff-role-requests/mine", token));

        Assert.Equal(HttpStatusCode.BadRequest, noCourts.StatusCode);
        Assert.Equal("Select at least one court.", (await Body(noCourts)).GetProperty("message").GetString());
        Assert.Equal(2, mine.GetArrayLength());
        var court = mine.EnumerateArray().Single(r => r.GetProperty("requestedRole").GetString() == "CourtStaff");
        var organizer = mine.EnumerateArray().Single(r => r.GetProperty("requestedRole").GetString() == "Organizer");
        // Names are sorted before comparing because the response order is not fixed.
        Assert.Equal(["Court A", "Court B"], court.GetProperty("courtNames").EnumerateArray().Select(n => n.GetString()).Order());
        Assert.Equal("Lio Events", organizer.GetProperty("companyName").GetString());
        Assert.Equal(1, organizer.GetProperty("tournamentNames").GetArrayLength());
        Assert.All(mine.EnumerateArray(), r => Assert.Equal("Pending", r.GetProperty("status").GetString()));
    }

    [Fact]
    public async Task Admin_ListsRequestsByStatus()
    {
        var (courtA, _, _) = Seed();
        var userId = await Register("list.player@example.com");
        await CreateRequest(await _client.Token("list.player@example.com"), new { requestedRole = CourtStaff, courtIds = new[] { courtA } });
        var admin = await _client.AdminToken();

        // With no status query the list must include this still-pending request, and the Approved
        // filter must leave it out.
        var pending = await Data(await _client.Send(HttpMethod.Get, "/api/staff-role-requests", admin));
        var approved = await Data(await _client.Send(HttpMethod.Get, "/api/staff-role-requests?status=Approved", admin));

        Assert.Contains(pending.EnumerateArray(), r => r.GetProperty("userId").GetString() == userId);
        Assert.DoesNotContain(approved.EnumerateArray(), r => r.GetProperty("userId").GetString() == userId);
    }

    [Fact]
    public async Task Approve_GivesRoleAndScope_LetsThePendingUserLogIn_AndQueuesWelcome()
    {
        var (_, _, tournament) = Seed();
        // Registered with approve false, so the account is still pending. The request is then
        // written straight into the database instead of going through the API.
        var userId = await Register("pending.organizer@example.com", approve: false, phone: "+966500000077");
        var requestId = Guid.NewGuid();
        _factory.WithDb(db =>
        {
            // TournamentIdsJson holds a JSON array of tournament id strings. The approval is
            // expected to turn that array into tournament assignments.
            db.StaffRoleRequests.Add(new StaffRoleRequest { Id = requestId, UserId = userId, RequestedRole = UserRole.Organizer, Status = StaffRoleRequestStatus.Pending, TournamentIdsJson = $"[\"{tournament}\"]", CompanyName = "Lio Events", CreatedAt = DateTime.UtcNow });
            return db.SaveChanges();
        });

        var approve = await _client.Send(HttpMethod.Post, $"/api/staff-role-requests/{requestId}/approve", await _client.AdminToken());
        // A successful login right after approval shows that approving the request also activates
        // the pending account.
        var login = await _client.LoginOk("pending.organizer@example.com");

        Assert.Equal(HttpStatusCode.OK, approve.StatusCode);
        Assert.Equal("Approved", (await Data(approve)).GetProperty("status").GetString());
        Assert.Contains("Organizer", login.GetProperty("user").GetProperty("roles").EnumerateArray().Select(r => r.GetString()));
        // Approval must leave an approved assignment to the requested tournament, an organizer
        // profile with the request's company name, and a queued welcome message.
        Assert.True(_factory.WithDb(db => db.TournamentStaffAssignments.Any(a => a.UserId == userId && a.TournamentId == tournament && a.IsApproved)));
        Assert.Equal("Lio Events", _factory.WithDb(db => db.OrganizerProfiles.Single(p => p.UserId == userId).CompanyName));
        Assert.True(_factory.WithDb(db => db.WhatsAppOutboundMessages.Any(m => m.UserId == userId && m.Purpose == OutboundMessagePurpose.Welcome)));
    }

    [Fact]
    public async Task Reject_MarksTheRequestRejected_AndASecondDecisionIsRefused()
    {
        var (courtA, _, _) = Seed();
        await Register("rejected.player@example.com");
        var id = await CreateRequest(await _client.Token("rejected.player@example.com"), new { requestedRole = CourtStaff, courtIds = new[] { courtA } });
        var admin = await _client.AdminToken();

        var reject = await _client.Send(HttpMethod.Post, $"/api/staff-role-requests/{id}/reject", admin);
        // Deciding again is refused both ways: a second reject gets 400, and approving gives the
        // pending-only message.
        var again = await _client.Send(HttpMethod.Post, $"/api/staff-role-requests/{id}/reject", admin);
        var approve = await _client.Send(HttpMethod.Post, $"/api/staff-role-requests/{id}/approve", admin);

        Assert.Equal("Rejected", (await Data(reject)).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
        Assert.Equal("Only pending requests can be approved.", (await Body(approve)).GetProperty("message").GetString());
        // courtA is freshly seeded, so any assignment to it could only have come from this
        // rejected request.
        Assert.False(_factory.WithDb(db => db.CourtStaffAssignments.Any(a => a.CourtId == courtA)));
    }

    [Fact]
    public async Task OrganizerSummary_CountsAssignedTournamentsAndUpcomingMatches()
    {
        var (_, _, tournament) = Seed();
        await Register("summary.organizer@example.com");
        var id = await CreateRequest(await _client.Token("summary.organizer@example.com"), new { requestedRole = Organizer, tournamentIds = new[] { tournament }, companyName = "Lio Events" });
        await _client.Send(HttpMethod.Post, $"/api/staff-role-requests/{id}/approve", await _client.AdminToken());

        var summary = await _client.Send(HttpMethod.Get, "/api/staff/organizer-summary", await _client.Token("summary.organizer@example.com"));

        Assert.Equal(HttpStatusCode.OK, summary.StatusCode);
        var data = await Data(summary);
        Assert.Equal("Lio Events", data.GetProperty("companyName").GetString());
        // One tournament is assigned. Of its two next-day matches only the Scheduled one is
        // upcoming, giving 1.
        Assert.Equal(1, data.GetProperty("approvedTournaments").GetInt32());
        Assert.Equal(1, data.GetProperty("upcomingMatches").GetInt32());
        Assert.Equal("summary.organizer@example.com", data.GetProperty("user").GetProperty("email").GetString());
    }

    [Fact]
    public async Task CourtSummary_CountsBookingsOnOwnCourts_AndAPlayerWithoutTheRoleIsRefused()
    {
        var (courtA, courtB, _) = Seed();
        // A second Seed adds courts with the same names and their own bookings. The summary must
        // ignore them because only the first pair is requested.
        Seed();
        await Register("summary.court@example.com");
        var token = await _client.Token("summary.court@example.com");
        // Asked before any request exists, so a plain player must get 403.
        var before = await _client.Send(HttpMethod.Get, "/api/staff/court-summary", token);
        var id = await CreateRequest(token, new { requestedRole = CourtStaff, courtIds = new[] { courtA, courtB } });
        await _client.Send(HttpMethod.Post, $"/api/staff-role-requests/{id}/approve", await _client.AdminToken());

        // The token is fetched again after approval, so it is issued after the role change.
        var summary = await _client.Send(HttpMethod.Get, "/api/staff/court-summary", await _client.Token("summary.court@example.com"));
        var organizer = await _client.Send(HttpMethod.Get, "/api/staff/organizer-summary", await _client.Token("summary.court@example.com"));

        Assert.Equal(HttpStatusCode.Forbidden, before.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, organizer.StatusCode);
        var data = await Data(summary);
        Assert.Equal(2, data.GetProperty("assignedCourts").GetInt32());
        // Of courtA's and courtB's bookings, only today's confirmed one counts for today, the
        // cancelled one is left out, and the pending booking two days ahead gives 1 pending.
        Assert.Equal(1, data.GetProperty("todayBookings").GetInt32());
        Assert.Equal(1, data.GetProperty("pendingBookings").GetInt32());
    }

    [Fact]
    public async Task Create_ChecksRoleScopeAndDuplicates()
    {
        var (courtA, _, tournament) = Seed();
        await Register("rules.player@example.com");
        var token = await _client.Token("rules.player@example.com");
        await CreateRequest(token, new { requestedRole = CourtStaff, courtIds = new[] { courtA } });

        // Returns the message for a 400 and otherwise the status code's name, so a 403 compares as
        // the text "Forbidden".
        async Task<string?> Refusal(string t, object body)
        {
            var response = await _client.Send(HttpMethod.Post, "/api/staff-role-requests", t, body);
            return response.StatusCode == HttpStatusCode.BadRequest ? (await Body(response)).GetProperty("message").GetString() : response.StatusCode.ToString();
        }

        // Each body breaks one rule. The messages show the server checks that a tournament is
        // chosen, that every listed id exists, that the role is CourtStaff or Organizer, and that
        // no same-role request is already pending.
        Assert.Equal("Select at least one tournament.", await Refusal(token, new { requestedRole = Organizer, companyName = "X" }));
        Assert.Equal("One or more tournaments were not found.", await Refusal(token, new { requestedRole = Organizer, tournamentIds = new[] { tournament, Guid.NewGuid() } }));
        Assert.Equal("One or more courts were not found.", await Refusal(token, new { requestedRole = CourtStaff, courtIds = new[] { Guid.NewGuid() } }));
        Assert.Equal("Requested role must be CourtStaff or Organizer.", await Refusal(token, new { requestedRole = (int)UserRole.Admin }));
        Assert.Equal("You already have a pending request for this role.", await Refusal(token, new { requestedRole = CourtStaff, courtIds = new[] { courtA } }));
        // The admin token gets 403, so an admin cannot file a staff request.
        Assert.Equal("Forbidden", await Refusal(await _client.AdminToken(), new { requestedRole = CourtStaff, courtIds = new[] { courtA } }));
    }

    [Fact]
    public async Task Approve_OfAnActivePlayer_KeepsThePlayerRole_AutoRejectsOtherPendings_AndSendsNoWelcome()
    {
        var (courtA, _, tournament) = Seed();
        var userId = await Register("active.player@example.com", phone: "+966500000088");
        var token = await _client.Token("active.player@example.com");
        var courtRequest = await CreateRequest(token, new { requestedRole = CourtStaff, courtIds = new[] { courtA } });
        var organizerRequest = await CreateRequest(token, new { requestedRole = Organizer, tournamentIds = new[] { tournament } });

        // Approving the court request must reject the same player's still-pending organizer
        // request.
        await _client.Send(HttpMethod.Post, $"/api/staff-role-requests/{courtRequest}/approve", await _client.AdminToken());

        var mine = await Data(await _client.Send(HttpMethod.Get, "/api/staff-role-requests/mine", token));
        Assert.Equal("Rejected", mine.EnumerateArray().Single(r => r.GetProperty("id").GetString() == organizerRequest).GetProperty("status").GetString());
        // This player was already active, so the stored role stays "Player" and no welcome message
        // is queued.
        Assert.Equal("Player", _factory.WithDb(db => db.Users.Single(u => u.Id == userId).Role));
        Assert.False(_factory.WithDb(db => db.WhatsAppOutboundMessages.Any(m => m.UserId == userId && m.Purpose == OutboundMessagePurpose.Welcome)));
    }
}
