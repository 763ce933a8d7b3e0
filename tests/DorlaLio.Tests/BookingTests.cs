/*
 * End-to-end tests drive the bookings, courts, court-staff, organizer and notification endpoints
 * over HTTP through one client from the shared factory. Helpers create an approved player, a
 * court, a court-staff account and a booking, so each test builds its own accounts and courts
 * before acting. IClassFixture gives every test in this class one factory and so one database,
 * which is why emails carry Guids and most list checks use Contains or filters instead of exact
 * totals. Each test sends its requests first and asserts afterwards, so the order of the calls is
 * the order of the state changes being checked.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Tests;

/// <summary>api/bookings (courts, bookings, court staff), api/organizers and api/notifications.</summary>
public class BookingTests : IClassFixture<DorlaLioFactory>
{
    /// <summary>
    /// Route prefix for the bookings calls; courts, staff and status routes are appended to it, and
    /// Book posts to the prefix itself.
    /// </summary>
    private const string Bk = "/api/bookings/";

    /// <summary>
    /// Kept so Player can approve new accounts and tests can read or change rows through WithDb.
    /// </summary>
    private readonly DorlaLioFactory _factory;
    private readonly HttpClient _client;

    public BookingTests(DorlaLioFactory factory)
    {
        _factory = factory;
        // One client for the whole test instance; each call passes its own token, so the same
        // client acts as admin, player or staff.
        _client = factory.CreateClient();
    }

    /// <summary>An approved self-registered player; returns its id and token.</summary>
    private async Task<(string Id, string Token)> Player()
    {
        // The Guid in N form keeps each email unique in the shared database; email[2..8] takes the
        // six characters after "p.", the first six hex digits of the Guid, for the display name.
        var email = $"p.{Guid.NewGuid():N}@example.com";
        var id = await _client.Register(email, "Player " + email[2..8]);
        // The account is approved before its token is fetched, so the token returned belongs to an
        // approved player.
        _factory.Approve(id);
        return (id, await _client.Token(email));
    }

    private async Task<Guid> Court(string admin, string name)
    {
        // Every court opens at 8 and closes at 22 with 60-minute slots at 100 per hour, which
        // later tests rely on: a 17-19 booking costs 2 x 100 = 200, and a day's schedule has (22 -
        // 8) x 60 / 60 = 14 slots.
        var response = await _client.Send(HttpMethod.Post, Bk + "courts", admin, new { name, surface = "Clay", location = "Cairo", hourlyRate = 100, isActive = true, openHour = 8, closeHour = 22, slotMinutes = 60 });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await Data(response)).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// The body carries no user id; the booking test checks that the server makes the caller the
    /// owner and computes the price.
    /// </summary>
    private Task<HttpResponseMessage> Book(string token, Guid court, int fromHour, int toHour)
        => _client.Send(HttpMethod.Post, Bk, token, new { courtId = court, startTime = At(fromHour), endTime = At(toHour) });

    /// <summary>
    /// Hours are offsets from midnight on 1 May 2030, e.g. At(17) is 17:00 that day; the schedule
    /// queries use the matching date=2030-05-01.
    /// </summary>
    private static DateTime At(int hour) => new DateTime(2030, 5, 1).AddHours(hour);

    /// <summary>Court staff made by the admin endpoint, assigned to <paramref name="court"/>; returns its token.</summary>
    private async Task<string> Staff(string admin, Guid court)
    {
        var email = $"staff.{Guid.NewGuid():N}@example.com";
        // The admin creates the staff account and its court list in one call; Token then fetches a
        // token for that email.
        var response = await _client.Send(HttpMethod.Post, "/api/admin/court-staff", admin, new { email, password = "secret1", fullName = "Court Staff", courtIds = new[] { court } });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await _client.Token(email);
    }

    [Fact]
    public async Task Admin_ManagesCourts_AnyoneReadsThem()
    {
        var admin = await _client.AdminToken();
        var one = await Court(admin, "Court One");
        var two = await Court(admin, "Court Two");
        var (_, player) = await Player();

        // The update sets isActive false, so Court Two leaves the default list but stays in the
        // activeOnly=false list.
        var update = await _client.Send(HttpMethod.Put, Bk + $"courts/{two}", admin, new { name = "Court Two B", surface = "Hard", location = "Giza", hourlyRate = 90, isActive = false });
        // The raised page size makes it less likely that courts made by other tests in the shared
        // database push these two off the first page.
        var active = await Data(await _client.GetAsync(Bk + "courts?pageSize=100"));
        var all = await Data(await _client.GetAsync(Bk + "courts?activeOnly=false&pageSize=100"));
        var get = await _client.GetAsync(Bk + $"courts/{one}");
        var unknown = await _client.GetAsync(Bk + $"courts/{Guid.NewGuid()}");
        // A player may not create courts; a sparse body is enough since the request is expected to
        // be refused as forbidden.
        var byPlayer = await _client.Send(HttpMethod.Post, Bk + "courts", player, new { name = "Mine" });
        var delete = await _client.Send(HttpMethod.Delete, Bk + $"courts/{two}", admin);

        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        // Pulls the court ids out of a paged result's items array.
        IEnumerable<Guid> Ids(JsonElement page) => page.GetProperty("items").EnumerateArray().Select(c => c.GetProperty("id").GetGuid());
        Assert.Contains(one, Ids(active));
        Assert.DoesNotContain(two, Ids(active));
        Assert.Contains(two, Ids(all));
        Assert.Equal("Court One", (await Data(get)).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("Court not found.", Message(await Body(unknown)));
        Assert.Equal(HttpStatusCode.Forbidden, byPlayer.StatusCode);
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        // After deletion the court answers 404 on reads, like an unknown id.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync(Bk + $"courts/{two}")).StatusCode);
    }

    [Fact]
    public async Task Player_BooksASlot_SeesItUnderMine_AndOnlyAnAdminDeletesIt()
    {
        var admin = await _client.AdminToken();
        var court = await Court(admin, "Booked Court");
        var (userId, player) = await Player();

        // 17 to 19 is two hours at 100 per hour, hence the 200 total price asserted below.
        var booking = await Data(await Book(player, court, 17, 19));
        var mine = await Data(await _client.Send(HttpMethod.Get, Bk + "mine", player));
        var id = booking.GetProperty("id").GetString();
        // The player's own attempt to confirm is refused with the message asserted below.
        var confirm = await _client.Send(HttpMethod.Patch, Bk + $"{id}/status", player, new { status = (int)BookingStatus.Confirmed });
        // Only the admin's delete succeeds; the second admin delete of the same id finds nothing.
        var deleteByPlayer = await _client.Send(HttpMethod.Delete, Bk + id, player);
        var delete = await _client.Send(HttpMethod.Delete, Bk + id, admin);
        var again = await _client.Send(HttpMethod.Delete, Bk + id, admin);

        Assert.Equal(userId, booking.GetProperty("userId").GetString());
        Assert.Equal(200m, booking.GetProperty("totalPrice").GetDecimal());
        Assert.Equal(id, mine.EnumerateArray().Single().GetProperty("id").GetString());
        Assert.Equal("You can only cancel your own booking.", Message(await Body(confirm)));
        Assert.Equal(HttpStatusCode.Forbidden, deleteByPlayer.StatusCode);
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        Assert.Equal("Booking not found.", Message(await Body(again)));
        // After the delete the player's own list is empty again.
        Assert.Equal(0, (await Data(await _client.Send(HttpMethod.Get, Bk + "mine", player))).GetArrayLength());
    }

    [Fact]
    public async Task ABookingOverAnotherIsRefused_UnlessItOnlyTouchesIt_OrTheOtherIsCancelled()
    {
        var admin = await _client.AdminToken();
        var court = await Court(admin, "Busy Court");
        var (_, first) = await Player();
        var (_, second) = await Player();
        // The first player holds 10:00 to 12:00 on this court.
        var id = (await Data(await Book(first, court, 10, 12))).GetProperty("id").GetString();

        // 11-13 overlaps the last hour of 10-12 and 10-11 lies inside it, so both are refused;
        // 12-13 starts exactly where 10-12 ends and is accepted, so touching ranges do not clash.
        var over = await Book(second, court, 11, 13);
        var inside = await Book(second, court, 10, 11);
        var after = await Book(second, court, 12, 13);
        // Cancelling by its owner frees 10-12, which is why the same 10-11 request is accepted the
        // second time.
        await _client.Send(HttpMethod.Patch, Bk + $"{id}/status", first, new { status = (int)BookingStatus.Cancelled });
        var freed = await Book(second, court, 10, 11);
        // Reviving the cancelled booking to Pending is refused because 10-11 now belongs to the
        // second player, so availability is checked on status changes too.
        var revived = await _client.Send(HttpMethod.Patch, Bk + $"{id}/status", admin, new { status = (int)BookingStatus.Pending });

        Assert.Equal(HttpStatusCode.BadRequest, over.StatusCode);
        Assert.Equal("Court is not available for the selected time.", Message(await Body(over)));
        Assert.Equal(HttpStatusCode.BadRequest, inside.StatusCode);
        Assert.Equal(HttpStatusCode.OK, after.StatusCode);
        Assert.Equal(HttpStatusCode.OK, freed.StatusCode);
        Assert.Equal("Court is not available for the selected time.", Message(await Body(revived)));
    }

    [Fact]
    public async Task CourtStaff_ReadTheirCourtsSchedule_ChangeAStatus_AndBookForAUser()
    {
        var admin = await _client.AdminToken();
        var court = await Court(admin, "Staffed Court");
        var (userId, player) = await Player();
        // The player's 9-10 booking exists before the staff account, which is tied to this court
        // only.
        var id = (await Data(await Book(player, court, 9, 10))).GetProperty("id").GetString();
        var staff = await Staff(admin, court);

        var courts = await Data(await _client.Send(HttpMethod.Get, Bk + "staff-courts", staff));
        // Confirming the 9-10 booking, plus confirmImmediately on the 11-12 one, leaves every
        // booking in the schedule Confirmed.
        var status = await _client.Send(HttpMethod.Patch, Bk + $"{id}/status", staff, new { status = (int)BookingStatus.Confirmed });
        var users = await Data(await _client.Send(HttpMethod.Get, Bk + "bookable-users", staff));
        // Staff book 11-12 in the player's name by passing userId.
        var forUser = await _client.Send(HttpMethod.Post, Bk + "for-user", staff, new { courtId = court, userId, startTime = At(11), endTime = At(12), confirmImmediately = true });
        var schedule = await Data(await _client.Send(HttpMethod.Get, Bk + $"courts/{court}/schedule?date=2030-05-01", staff));
        var byPlayer = await _client.Send(HttpMethod.Get, Bk + "bookable-users", player);

        Assert.Equal(court, courts.EnumerateArray().Single().GetProperty("id").GetGuid());
        Assert.Equal((int)BookingStatus.Confirmed, (await Data(status)).GetProperty("status").GetInt32());
        Assert.Contains(users.EnumerateArray(), u => u.GetProperty("id").GetString() == userId);
        Assert.Equal(HttpStatusCode.OK, forUser.StatusCode);
        // 14 slots from 8 to 22 at 60 minutes; only 09:00-10:00 and 11:00-12:00 are taken.
        Assert.Equal(14, schedule.GetProperty("slots").GetArrayLength());
        Assert.Equal(["09:00 - 10:00", "11:00 - 12:00"], schedule.GetProperty("slots").EnumerateArray()
            .Where(s => !s.GetProperty("isAvailable").GetBoolean()).Select(s => s.GetProperty("label").GetString()));
        Assert.All(schedule.GetProperty("bookings").EnumerateArray(), b => Assert.Equal((int)BookingStatus.Confirmed, b.GetProperty("status").GetInt32()));
        // Listing bookable users is closed to ordinary players.
        Assert.Equal(HttpStatusCode.Forbidden, byPlayer.StatusCode);
    }

    [Fact]
    public async Task CourtStaff_AreLimitedToTheirAssignedCourts()
    {
        var admin = await _client.AdminToken();
        var own = await Court(admin, "Own Court");
        var other = await Court(admin, "Other Court");
        var (userId, player) = await Player();
        // The booking sits on the court this staff member is not assigned to.
        var id = (await Data(await Book(player, other, 9, 10))).GetProperty("id").GetString();
        var staff = await Staff(admin, own);

        var schedule = await _client.Send(HttpMethod.Get, Bk + $"courts/{other}/schedule?date=2030-05-01", staff);
        var status = await _client.Send(HttpMethod.Patch, Bk + $"{id}/status", staff, new { status = (int)BookingStatus.Confirmed });
        var forUser = await _client.Send(HttpMethod.Post, Bk + "for-user", staff, new { courtId = other, userId, startTime = At(11), endTime = At(12) });
        var byAdmin = await _client.Send(HttpMethod.Get, Bk + $"courts/{other}/schedule?date=2030-05-01", admin);

        // Schedule and status calls answer "Access denied." while for-user answers a
        // court-specific text, so each message is checked on its own.
        Assert.Equal("Access denied.", Message(await Body(schedule)));
        Assert.Equal("Access denied.", Message(await Body(status)));
        Assert.Equal("Access denied for this court.", Message(await Body(forUser)));
        // The admin is not limited by court assignment.
        Assert.Equal(HttpStatusCode.OK, byAdmin.StatusCode);
    }

    [Fact]
    public async Task PlayerMadeCourtStaff_ManagesTheirCourt_AndStillCancelsTheirOwnBookingElsewhere()
    {
        var admin = await _client.AdminToken();
        var own = await Court(admin, "Scoped Court");
        var other = await Court(admin, "Unscoped Court");
        var (staffId, _) = await Player();
        var (userId, player) = await Player();
        // An existing player is made CourtStaff for one court through the admin staff-scope
        // endpoint.
        var scope = await _client.Send(HttpMethod.Post, $"/api/admin/users/{staffId}/staff-scope", admin, new { role = "CourtStaff", courtIds = new[] { own } });
        Assert.Equal(HttpStatusCode.OK, scope.StatusCode);
        // Player() returned only id and token, so the email is read from the database; the token
        // is fetched after the scope change so it is issued for the updated account.
        var staff = await _client.Token(_factory.WithDb(db => db.Users.Single(u => u.Id == staffId).Email)!);
        var booked = (await Data(await Book(player, own, 9, 10))).GetProperty("id").GetString();
        // The new staff member books the other court as a regular user; this is the booking it
        // cancels later.
        var ownBooking = (await Data(await Book(staff, other, 9, 10))).GetProperty("id").GetString();

        var forUser = await _client.Send(HttpMethod.Post, Bk + "for-user", staff, new { courtId = own, userId, startTime = At(11), endTime = At(12) });
        var status = await _client.Send(HttpMethod.Patch, Bk + $"{booked}/status", staff, new { status = (int)BookingStatus.Confirmed });
        var schedule = await Data(await _client.Send(HttpMethod.Get, Bk + $"courts/{own}/schedule?date=2030-05-01", staff));
        var otherSchedule = await _client.Send(HttpMethod.Get, Bk + $"courts/{other}/schedule?date=2030-05-01", staff);
        var otherForUser = await _client.Send(HttpMethod.Post, Bk + "for-user", staff, new { courtId = other, userId, startTime = At(11), endTime = At(12) });
        var cancel = await _client.Send(HttpMethod.Patch, Bk + $"{ownBooking}/status", staff, new { status = (int)BookingStatus.Cancelled });

        Assert.Equal(HttpStatusCode.OK, forUser.StatusCode);
        Assert.Equal(HttpStatusCode.OK, status.StatusCode);
        // Two bookings on the scoped court: the player's 9-10 and the 11-12 made for the user.
        Assert.Equal(2, schedule.GetProperty("bookings").GetArrayLength());
        Assert.Equal("Access denied.", Message(await Body(otherSchedule)));
        Assert.Equal("Access denied for this court.", Message(await Body(otherForUser)));
        // Outside its court the staff member can still cancel a booking it owns.
        Assert.Equal(HttpStatusCode.OK, cancel.StatusCode);
    }

    [Fact]
    public async Task StaffCourts_AdminGetsEveryActiveCourt_CourtStaffOnlyTheirs()
    {
        var admin = await _client.AdminToken();
        var first = await Court(admin, "Admin Court A");
        var second = await Court(admin, "Admin Court B");
        var closed = await Court(admin, "Admin Court C");
        // Only name and isActive are sent, making this court inactive.
        await _client.Send(HttpMethod.Put, Bk + $"courts/{closed}", admin, new { name = "Admin Court C", isActive = false });
        var staff = await Staff(admin, second);

        // Contains is used because courts from other tests share the database and also appear in
        // the admin's list.
        var all = (await Data(await _client.Send(HttpMethod.Get, Bk + "staff-courts", admin))).EnumerateArray().Select(c => c.GetProperty("id").GetGuid()).ToList();
        var theirs = await Data(await _client.Send(HttpMethod.Get, Bk + "staff-courts", staff));

        Assert.Contains(first, all);
        Assert.Contains(second, all);
        Assert.DoesNotContain(closed, all);
        // Staff see exactly the one court they were assigned.
        Assert.Equal(second, theirs.EnumerateArray().Single().GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Organizer_CreatesReadsAndUpdatesItsProfile()
    {
        var (userId, _) = await Player();
        // The role is set straight in the database with ExecuteUpdate, bypassing the API; the
        // token is fetched afterwards.
        _factory.WithDb(db => db.Users.Where(u => u.Id == userId).ExecuteUpdate(s => s.SetProperty(u => u.Role, "Organizer")));
        var email = _factory.WithDb(db => db.Users.Single(u => u.Id == userId).Email)!;
        var token = await _client.Token(email);

        // Before a profile exists, /me answers 404.
        var missing = await _client.Send(HttpMethod.Get, "/api/organizers/me", token);
        var created = await Data(await _client.Send(HttpMethod.Post, "/api/organizers", token, new { companyName = "Lio Events", bio = "Tennis" }));
        var again = await _client.Send(HttpMethod.Post, "/api/organizers", token, new { companyName = "Again" });
        var id = created.GetProperty("id").GetString();
        var update = await _client.Send(HttpMethod.Put, $"/api/organizers/{id}", token, new { companyName = "Lio Events Co", website = "https://lio.example" });
        var me = await Data(await _client.Send(HttpMethod.Get, "/api/organizers/me", token));
        // Even the admin may not update this organizer's profile.
        var byAdmin = await _client.Send(HttpMethod.Put, $"/api/organizers/{id}", await _client.AdminToken(), new { companyName = "Taken" });

        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal("Organizer profile already exists.", Message(await Body(again)));
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Equal(id, me.GetProperty("id").GetString());
        Assert.Equal("Lio Events Co", me.GetProperty("companyName").GetString());
        Assert.Equal("https://lio.example", me.GetProperty("website").GetString());
        Assert.Equal("Access denied.", Message(await Body(byAdmin)));
    }

    [Fact]
    public async Task Admin_BroadcastsAndNotifies_UsersReadTheirOwn()
    {
        var admin = await _client.AdminToken();
        var (userId, player) = await Player();
        var (_, other) = await Player();

        // The broadcast's data is a count, checked below against every user row, including users
        // made by other tests in this class.
        var broadcast = await _client.Send(HttpMethod.Post, "/api/notifications/broadcast", admin, new { title = "Courts open", message = "Book now" });
        var single = await Data(await _client.Send(HttpMethod.Post, "/api/notifications", admin, new { userId, type = (int)NotificationType.BookingConfirmation, title = "Booking", message = "Confirmed" }));
        // Without userId a single notification is refused; an empty title on a broadcast is
        // refused too.
        var noUser = await _client.Send(HttpMethod.Post, "/api/notifications", admin, new { title = "x", message = "y" });
        var emptyTitle = await _client.Send(HttpMethod.Post, "/api/notifications/broadcast", admin, new { title = "", message = "y" });
        // The unread list holds the broadcast and the direct notification; ordering by title makes
        // the comparison independent of server order.
        var unread = await Data(await _client.Send(HttpMethod.Get, "/api/notifications?unreadOnly=true", player));
        var id = single.GetProperty("id").GetString();
        // Another user marking this notification read is refused.
        var byOther = await _client.Send(HttpMethod.Post, $"/api/notifications/{id}/read", other);
        var read = await _client.Send(HttpMethod.Post, $"/api/notifications/{id}/read", player);
        var afterOne = await Data(await _client.Send(HttpMethod.Get, "/api/notifications?unreadOnly=true", player));
        // After read-all the unread list is empty, while the full list still has both
        // notifications.
        await _client.Send(HttpMethod.Post, "/api/notifications/read-all", player);

        Assert.Equal(_factory.WithDb(db => db.Users.Count()), (await Data(broadcast)).GetInt32());
        Assert.Equal("UserId is required.", Message(await Body(noUser)));
        Assert.Equal("Title and message are required.", Message(await Body(emptyTitle)));
        Assert.Equal(["Booking", "Courts open"], unread.EnumerateArray().Select(n => n.GetProperty("title").GetString()).Order());
        Assert.Equal("Access denied.", Message(await Body(byOther)));
        Assert.True((await Data(read)).GetProperty("isRead").GetBoolean());
        Assert.Equal("Courts open", afterOne.EnumerateArray().Single().GetProperty("title").GetString());
        Assert.Equal(0, (await Data(await _client.Send(HttpMethod.Get, "/api/notifications?unreadOnly=true", player))).GetArrayLength());
        Assert.Equal(2, (await Data(await _client.Send(HttpMethod.Get, "/api/notifications", player))).GetArrayLength());
        // The other player received only the broadcast.
        Assert.Single((await Data(await _client.Send(HttpMethod.Get, "/api/notifications?unreadOnly=true", other))).EnumerateArray());
    }
}
