/*
 * Integration tests that drive the account, authentication and traffic endpoints over HTTP against
 * a test server built by DorlaLioFactory. Accounts are made through the register endpoint and then
 * approved straight in the database through the factory. Some tests also edit rows through WithDb
 * to reach states such as a disabled account or a court staff assignment. Each test then checks
 * both the HTTP status and the JSON it gets back.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace DorlaLio.Tests;

/// <summary>
/// xUnit builds one DorlaLioFactory for all tests in this class, so they share its server and data;
/// each test uses its own email so that registrations do not collide.
/// </summary>
public class AccountTests : IClassFixture<DorlaLioFactory>
{
    private readonly DorlaLioFactory _factory;
    private readonly HttpClient _client;

    public AccountTests(DorlaLioFactory factory)
    {
        _factory = factory;
        // xUnit makes a new class instance for each test, so each test gets a fresh client on the
        // shared factory.
        _client = factory.CreateClient();
    }

    /// <summary>Registers a player and approves the account the way an admin does (pending flag cleared).</summary>
    private async Task<string> RegisterApproved(string email, string? phone = null)
    {
        var userId = await _client.Register(email, "Test Player", phone);
        _factory.Approve(userId);
        return userId;
    }

    [Fact]
    public async Task Register_CreatesPendingAccount_RefusesDuplicateEmail_AndPendingLogin()
    {
        // The same body is posted twice and then used to log in before any approval, so one test
        // covers the first registration, the duplicate and the pending login.
        var request = new { fullName = "New Player", email = "new.player@example.com", password = "secret1", avatarUrl = "http://x/uploads/a.png" };

        var first = await _client.PostAsJsonAsync("/api/auth/register", request);
        var second = await _client.PostAsJsonAsync("/api/auth/register", request);
        var login = await _client.Login("new.player@example.com", "secret1");

        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.True((await Data(first)).GetProperty("pendingApproval").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, second.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, login.StatusCode);
        Assert.Contains("approval", (await Body(login)).GetProperty("message").GetString());
        // The avatar URL given at registration must be saved unchanged on the player profile,
        // found through the user with that email.
        Assert.Equal("http://x/uploads/a.png", _factory.WithDb(db =>
            db.PlayerProfiles.Single(p => db.Users.Any(u => u.Id == p.UserId && u.Email == "new.player@example.com")).AvatarUrl));
    }

    [Fact]
    public async Task UploadAvatar_StoresImageServedUnderUploads_AndRefusesText()
    {
        var png = new ByteArrayContent(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        // The file part is labelled image/png with a .png name, while the second upload is a text
        // part with a .txt name and is expected to be refused.
        png.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        var image = new MultipartFormDataContent { { png, "file", "me.png" } };
        var text = new MultipartFormDataContent { { new StringContent("hello"), "file", "notes.txt" } };

        var uploaded = await _client.PostAsync("/api/auth/upload-avatar", image);
        var refused = await _client.PostAsync("/api/auth/upload-avatar", text);

        Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
        var url = (await Data(uploaded)).GetProperty("url").GetString()!;
        Assert.Contains("/uploads/", url);
        // The returned URL is absolute, so only its path is requested, which sends it to the test
        // server the client is bound to.
        var served = await _client.GetAsync(new Uri(url).AbsolutePath);
        Assert.Equal(HttpStatusCode.OK, served.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task AdminLogin_IsRefusedWithWrongPassword_AndShowsInTraffic()
    {
        // The wrong password comes first and the right one second; the traffic report must then
        // list the admin's email among recent logins.
        var wrong = await _client.Login(DorlaLioFactory.AdminEmail, "not-the-password");
        var data = await _client.LoginOk(DorlaLioFactory.AdminEmail, DorlaLioFactory.AdminPassword);
        var token = data.GetProperty("accessToken").GetString()!;

        var traffic = await _client.Send(HttpMethod.Get, "/api/analytics/traffic", token);

        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.OK, traffic.StatusCode);
        var logins = (await Data(traffic)).GetProperty("recentLogins");
        Assert.Contains(logins.EnumerateArray(), l => l.GetProperty("email").GetString() == DorlaLioFactory.AdminEmail);
    }

    [Fact]
    public async Task Traffic_IsRefusedToAPlayer()
    {
        await RegisterApproved("traffic.player@example.com");
        var token = await _client.Token("traffic.player@example.com");

        var traffic = await _client.Send(HttpMethod.Get, "/api/analytics/traffic", token);

        // Forbidden rather than Unauthorized: the player's token is accepted, but the player lacks
        // access to the traffic report.
        Assert.Equal(HttpStatusCode.Forbidden, traffic.StatusCode);
    }

    [Fact]
    public async Task Refresh_RotatesTheToken_AndAUsedTokenIsRefused()
    {
        await RegisterApproved("rotate@example.com");
        var first = (await _client.LoginOk("rotate@example.com", "secret1")).GetProperty("refreshToken").GetString();

        // The first refresh token is sent twice: the first call must succeed and issue a different
        // token, and the second must be refused because that token was already used.
        var rotated = await _client.PostAsJsonAsync("/api/auth/refresh", new { refreshToken = first });
        var reused = await _client.PostAsJsonAsync("/api/auth/refresh", new { refreshToken = first });

        Assert.Equal(HttpStatusCode.OK, rotated.StatusCode);
        var second = (await Data(rotated)).GetProperty("refreshToken").GetString();
        Assert.NotEqual(first, second);
        Assert.Equal(HttpStatusCode.BadRequest, reused.StatusCode);
        // Reusing the old token must not cancel the token issued in its place, so the second token
        // still refreshes.
        var again = await _client.PostAsJsonAsync("/api/auth/refresh", new { refreshToken = second });
        Assert.Equal(HttpStatusCode.OK, again.StatusCode);
    }

    [Fact]
    public async Task Logout_RevokesRefreshTokens()
    {
        await RegisterApproved("logout@example.com");
        var data = await _client.LoginOk("logout@example.com", "secret1");

        // Logout is sent with the access token only, yet the refresh token from the same login
        // must stop working afterwards.
        var logout = await _client.Send(HttpMethod.Post, "/api/auth/logout", data.GetProperty("accessToken").GetString()!);
        var refresh = await _client.PostAsJsonAsync("/api/auth/refresh", new { refreshToken = data.GetProperty("refreshToken").GetString() });

        Assert.Equal(HttpStatusCode.OK, logout.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, refresh.StatusCode);
    }

    [Fact]
    public async Task Login_RefusesInactiveAccount_AndAcceptsPhone()
    {
        var userId = await RegisterApproved("phone.user@example.com", phone: "01012345678");

        // The phone was registered as 01012345678 and is typed here with spaces, and the test
        // expects the login to succeed.
        var byPhone = await _client.Login("010 1234 5678", "secret1");
        // ExecuteUpdate writes IsActive straight to the database, skipping the API, to disable an
        // account that is already approved.
        _factory.WithDb(db => db.Users.Where(u => u.Id == userId).ExecuteUpdate(s => s.SetProperty(u => u.IsActive, false)));
        var inactive = await _client.Login("phone.user@example.com", "secret1");

        Assert.Equal(HttpStatusCode.OK, byPhone.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, inactive.StatusCode);
        Assert.Contains("disabled", (await Body(inactive)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Token_CarriesEveryResolvedRole_ForAPlayerWhoIsAlsoCourtStaff()
    {
        var userId = await RegisterApproved("staff.player@example.com");
        _factory.WithDb(db =>
        {
            var court = new DorlaLio.Domain.Entities.Court { Id = Guid.NewGuid(), Name = "Court 1", IsActive = true };
            db.Courts.Add(court);
            db.CourtStaffAssignments.Add(new DorlaLio.Domain.Entities.CourtStaffAssignment { Id = Guid.NewGuid(), UserId = userId, CourtId = court.Id });
            return db.SaveChanges();
        });

        var data = await _client.LoginOk("staff.player@example.com", "secret1");

        // The middle part of the JWT is base64url, so - and _ are turned back into + and / before
        // decoding.
        var payload = data.GetProperty("accessToken").GetString()!.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // The payload is padded with '=' to a multiple of four: a length of 10 gives 10 % 4 = 2
        // and (4 - 2) % 4 = 2 characters, giving 12; a length of 12 gives (4 - 0) % 4 = 0 and is
        // left unchanged.
        var claims = JsonDocument.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))).RootElement;
        // The role claim is matched by the end of its name, so a long claim type also matches; it
        // must be a JSON array, and Single fails if no claim name, or more than one, ends in role.
        var roles = claims.EnumerateObject().Single(p => p.Name.EndsWith("role")).Value.EnumerateArray().Select(r => r.GetString()).ToList();
        Assert.Equal(["Player", "CourtStaff"], roles);
        // The token must carry both roles in this order, while the user object in the response
        // gives only Player.
        Assert.Equal("Player", data.GetProperty("user").GetProperty("role").GetString());
    }

    [Fact]
    public async Task Me_IsReadAndUpdated_AndTheEmailChangesOnlyOnce()
    {
        await RegisterApproved("me@example.com");
        var token = await _client.Token("me@example.com");

        var me = await _client.Send(HttpMethod.Get, "/api/auth/me", token);
        // Updating the email and date of birth together uses up both one-time changes, so the next
        // email change is refused while the token issued before still authorises it.
        var update = await _client.Send(HttpMethod.Put, "/api/auth/me", token,
            new { fullName = "Renamed", email = "me.new@example.com", phoneNumber = "01099999999", dateOfBirth = "2000-05-01" });
        var secondEmail = await _client.Send(HttpMethod.Put, "/api/auth/me", token, new { email = "me.third@example.com" });
        var anonymous = await _client.GetAsync("/api/auth/me");

        Assert.Equal(HttpStatusCode.OK, me.StatusCode);
        Assert.True((await Data(me)).GetProperty("canChangeEmail").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        var updated = await Data(update);
        Assert.Equal("Renamed", updated.GetProperty("fullName").GetString());
        Assert.Equal("me.new@example.com", updated.GetProperty("email").GetString());
        Assert.False(updated.GetProperty("canChangeEmail").GetBoolean());
        Assert.False(updated.GetProperty("canChangeDateOfBirth").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, secondEmail.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        // After the change, login works with the new email and the same password.
        Assert.Equal(HttpStatusCode.OK, (await _client.Login("me.new@example.com", "secret1")).StatusCode);
    }

    [Fact]
    public async Task ChangePassword_ChecksTheCurrentPassword()
    {
        await RegisterApproved("changer@example.com");
        var token = await _client.Token("changer@example.com");

        var wrong = await _client.Send(HttpMethod.Post, "/api/auth/change-password", token,
            new { currentPassword = "wrong", newPassword = "secret2" });
        var right = await _client.Send(HttpMethod.Post, "/api/auth/change-password", token,
            new { currentPassword = "secret1", newPassword = "secret2" });

        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _client.Login("changer@example.com", "secret2")).StatusCode);
        // After the password change, five failed logins in a row are expected to block the
        // account, so even the correct new password is then refused.
        for (var i = 0; i < 5; i++)
            await _client.Login("changer@example.com", "wrong");
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.Login("changer@example.com", "secret2")).StatusCode);
    }
}
