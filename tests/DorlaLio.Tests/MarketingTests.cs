/*
 * Integration tests for the admin marketing API under /api/admin/marketing and its background
 * sender. Each test uses an admin-authorized client and checks results in up to three places: the
 * API's JSON, the database through WithDb, and the WhatsApp service at SmmRoot, whose /stub routes
 * link an instance and list the messages it received. The helpers run in a fixed order:
 * LinkWhatsApp, then CreateTemplate, then Launch. Sending happens in the background, so tests poll
 * with WaitFor until every message of a campaign reaches the status they expect. Phones, emails
 * and names are random per call, so tests that share one database can pick out their own rows.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Tests;

/// <summary>api/admin/marketing and its background sender, against the SMM Control stand-in and SMTP sink that scripts/stubs.sh starts.</summary>
public class MarketingTests : IClassFixture<DorlaLioFactory>
{
    /// <summary>
    /// Ends with a slash, so callers append routes such as "settings" without a leading slash.
    /// </summary>
    private const string M = "/api/admin/marketing/";
    /// <summary>
    /// The tests call the /stub routes under SmmRoot directly. The app itself is only given
    /// SmmBaseUrl, which adds "/api", as its apiBaseUrl.
    /// </summary>
    private const string SmmRoot = "http://127.0.0.1:5101";
    private const string SmmBaseUrl = SmmRoot + "/api";

    private readonly DorlaLioFactory _factory;
    private readonly HttpClient _client;
    /// <summary>
    /// A plain client with no token that talks to the service at SmmRoot directly, not through the
    /// in-memory test server.
    /// </summary>
    private readonly HttpClient _stub = new();

    public MarketingTests(DorlaLioFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    private async Task<HttpClient> Admin() => _factory.Authorized(await _client.AdminToken());

    /// <summary>
    /// Random.Next excludes its upper bound, so the suffix is always 8 digits and the whole number
    /// has 11 characters, for example "01012345678".
    /// </summary>
    private static string NewPhone() => "010" + Random.Shared.Next(10000000, 99999999);

    /// <summary>
    /// The Guid in the email keeps every registration unique. The returned string is used as the
    /// user id in later calls and database queries.
    /// </summary>
    private Task<string> Register(string? phone, string name = "Marketing Player")
        => _client.Register($"mk.{Guid.NewGuid():N}@example.com", name, phone);

    /// <summary>A new instance through start-link, linked at the stand-in (as scanning its QR would).</summary>
    private async Task<string> LinkWhatsApp(HttpClient admin, bool enabled = true, bool link = true)
    {
        // Disabling sending and setting a fresh access token comes first, because start-link
        // creates the instance whose id is then read back from the settings. Only after the
        // optional link call does the final put switch isEnabled to the requested value.
        await admin.PutAsJsonAsync(M + "settings", new { isEnabled = false, apiBaseUrl = SmmBaseUrl, accessToken = Guid.NewGuid().ToString("N") });
        (await admin.PostAsync(M + "whatsapp/start-link", null)).EnsureSuccessStatusCode();
        var instanceId = (await admin.GetFromJsonAsync<JsonElement>(M + "settings")).GetProperty("instanceId").GetString()!;
        if (link)
            (await _stub.PostAsync($"{SmmRoot}/stub/instances/{instanceId}/link", null)).EnsureSuccessStatusCode();
        await admin.PutAsJsonAsync(M + "settings", new { isEnabled = enabled });
        return instanceId;
    }

    /// <summary>
    /// The default body contains a {name} placeholder. The send test expects each recipient's
    /// registered name in its place.
    /// </summary>
    private async Task<Guid> CreateTemplate(HttpClient admin, string body = "Hello {name}, new tournaments are open!", int category = 1)
    {
        var response = await admin.PostAsJsonAsync(M + "templates", new { name = "Promo", body, category });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await Body(response)).GetProperty("id").GetGuid();
    }

    private async Task<Guid> Launch(HttpClient admin, Guid templateId, params string[] userIds)
    {
        // Always sends audienceType 3 with an explicit userIds list, so the campaign reaches only
        // the users passed in.
        var response = await admin.PostAsJsonAsync(M + "campaigns/launch", new { name = "Spring", templateId, audienceType = 3, userIds });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await Body(response)).GetProperty("id").GetGuid();
    }

    private Task<JsonElement> Messages(HttpClient admin, Guid campaignId)
        => admin.GetFromJsonAsync<JsonElement>($"{M}campaigns/{campaignId}/messages");

    /// <summary>
    /// Returns the numeric status of each message in response order. Tests compare these against
    /// the values they wait for.
    /// </summary>
    private static int[] Statuses(JsonElement messages) => messages.EnumerateArray().Select(m => m.GetProperty("status").GetInt32()).ToArray();

    /// <summary>
    /// The service stores the number as "20" plus the local phone without its leading zero, so
    /// "01012345678" is matched as "201012345678".
    /// </summary>
    private async Task<List<JsonElement>> StubMessagesTo(string phone)
        => (await _stub.GetFromJsonAsync<JsonElement>($"{SmmRoot}/stub/messages")).EnumerateArray()
            .Where(m => m.GetProperty("number").GetString() == "20" + phone[1..]).ToList();

    /// <summary>
    /// Polls up to 120 times with 250 ms between checks, about 30 seconds in total. The final
    /// Assert checks the condition once more, so a timeout fails the test instead of letting it
    /// continue.
    /// </summary>
    private static async Task WaitFor(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 120 && !await condition(); i++)
            await Task.Delay(250);
        Assert.True(await condition());
    }

    [Fact]
    public async Task Settings_GetAndUpdate_WhatsAppAndEmail_WithoutEchoingSecrets()
    {
        var admin = await Admin();

        // The full token is sent here. The reads below must return only a masked form of it.
        var whatsApp = await admin.PutAsJsonAsync(M + "settings",
            new { isEnabled = true, apiBaseUrl = SmmBaseUrl, instanceId = "INST1", accessToken = "secret-token-1234" });
        // This first email put stores a username and password. The second put leaves both out and
        // changes only the port to 2526.
        await admin.PutAsJsonAsync(M + "email-settings", new
        {
            isEnabled = true, smtpHost = "127.0.0.1", smtpPort = 2525, smtpUsername = "mailer", smtpPassword = "smtp-pass-5678",
            fromEmail = "noreply@dorlalio.local", fromName = "DorlaLio"
        });
        var email = await admin.PutAsJsonAsync(M + "email-settings",
            new { isEnabled = true, smtpHost = "127.0.0.1", smtpPort = 2526, fromEmail = "noreply@dorlalio.local" });
        // Uses the client without a token, so the same route must refuse it.
        var anonymous = await _client.GetAsync(M + "settings");

        Assert.Equal(HttpStatusCode.OK, whatsApp.StatusCode);
        var readWhatsApp = await admin.GetFromJsonAsync<JsonElement>(M + "settings");
        Assert.Equal("INST1", readWhatsApp.GetProperty("instanceId").GetString());
        // The mask keeps the last four characters: "secret-token-1234" comes back as "****1234".
        Assert.Equal("****1234", readWhatsApp.GetProperty("accessTokenMasked").GetString());
        Assert.Equal(2526, (await Body(email)).GetProperty("smtpPort").GetInt32());
        Assert.Equal("****5678", (await admin.GetFromJsonAsync<JsonElement>(M + "email-settings")).GetProperty("smtpPasswordMasked").GetString());
        // The database still holds the password from the first put. An update that omits the
        // secret keeps the stored one, while the API only ever returns it masked.
        Assert.Equal("smtp-pass-5678", _factory.WithDb(db => db.EmailSettings.Single().SmtpPassword));
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }

    [Fact]
    public async Task Link_StartQrAndState_FollowTheStandIn()
    {
        var admin = await Admin();
        // An empty access token must make start-link fail with 400 ("refused" below).
        await admin.PutAsJsonAsync(M + "settings", new { isEnabled = false, apiBaseUrl = SmmBaseUrl, accessToken = "" });
        var refused = await admin.PostAsync(M + "whatsapp/start-link", null);
        // Only the token is sent. The base URL from the previous put is expected to stay in place,
        // because start-link then succeeds.
        await admin.PutAsJsonAsync(M + "settings", new { accessToken = Guid.NewGuid().ToString("N") });

        // The start response already carries a QR image and the state "waiting".
        var start = await Body(await admin.PostAsync(M + "whatsapp/start-link", null));
        var instanceId = (await admin.GetFromJsonAsync<JsonElement>(M + "settings")).GetProperty("instanceId").GetString();
        var qr = await admin.GetFromJsonAsync<JsonElement>(M + "whatsapp/qr");
        // Read before the service is told to link, so the state must still be "waiting"; the read
        // after the link call must report "connected".
        var waiting = await admin.GetFromJsonAsync<JsonElement>(M + "whatsapp/link-state");
        (await _stub.PostAsync($"{SmmRoot}/stub/instances/{instanceId}/link", null)).EnsureSuccessStatusCode();
        var connected = await admin.GetFromJsonAsync<JsonElement>(M + "whatsapp/link-state");

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("waiting", start.GetProperty("state").GetString());
        Assert.False(string.IsNullOrEmpty(start.GetProperty("qrCodeBase64").GetString()));
        Assert.Equal("waiting", qr.GetProperty("state").GetString());
        // Reading the QR and the link state must not replace the instance id that start-link
        // stored.
        Assert.Equal(instanceId, (await admin.GetFromJsonAsync<JsonElement>(M + "settings")).GetProperty("instanceId").GetString());
        Assert.Equal("waiting", waiting.GetProperty("state").GetString());
        Assert.Equal("connected", connected.GetProperty("state").GetString());
    }

    [Fact]
    public async Task Templates_Crud_AndATemplateInUseIsNotDeleted()
    {
        var admin = await Admin();
        var unused = await CreateTemplate(admin);
        var used = await CreateTemplate(admin);

        // The response returns the updated category 2 right away. The list below also shows the
        // new name.
        var updated = await admin.PutAsJsonAsync($"{M}templates/{used}", new { name = "Autumn", body = "Autumn open, {name}", category = 2 });
        // Launching a campaign with the template marks it as in use, so the later delete of the
        // same template must fail with 400.
        await Launch(admin, used, await Register(NewPhone()));
        var deleteUnused = await admin.DeleteAsync($"{M}templates/{unused}");
        var deleteUsed = await admin.DeleteAsync($"{M}templates/{used}");
        // Read after both deletes: the unused template is gone and the used one remains with its
        // updated name.
        var list = (await admin.GetFromJsonAsync<JsonElement>(M + "templates")).EnumerateArray().ToList();

        Assert.Equal(2, (await Body(updated)).GetProperty("category").GetInt32());
        Assert.Equal(HttpStatusCode.OK, deleteUnused.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, deleteUsed.StatusCode);
        Assert.DoesNotContain(list, t => t.GetProperty("id").GetGuid() == unused);
        Assert.Contains(list, t => t.GetProperty("id").GetGuid() == used && t.GetProperty("name").GetString() == "Autumn");
    }

    [Fact]
    public async Task Campaign_PreviewAndLaunch_TheWorkerSendsThroughTheStandIn()
    {
        var admin = await Admin();
        await LinkWhatsApp(admin);
        var template = await CreateTemplate(admin);
        var (phone1, phone2) = (NewPhone(), NewPhone());
        // The third user has no phone. Both the preview count and the campaign's sentCount are
        // therefore expected to be 2, not 3.
        var users = new[] { await Register(phone1, "Ali"), await Register(phone2, "Mona"), await Register(null) };

        var preview = await admin.PostAsJsonAsync(M + "campaigns/preview", new { audienceType = 3, userIds = users });
        // An unknown templateId must be refused before any campaign is created.
        var noTemplate = await admin.PostAsJsonAsync(M + "campaigns/launch", new { templateId = Guid.NewGuid(), audienceType = 3, userIds = users });
        var campaign = await Launch(admin, template, users);
        // The user without a phone gets no message, so this waits only until every message that
        // exists reaches status 1.
        await WaitFor(async () => Statuses(await Messages(admin, campaign)).All(s => s == 1));

        Assert.Equal(2, (await Body(preview)).GetProperty("count").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, noTemplate.StatusCode);
        // Shows the {name} placeholder replaced with the recipient's registered name.
        // StubMessagesTo matches by the rewritten number.
        Assert.Equal("Hello Ali, new tournaments are open!", (await StubMessagesTo(phone1)).Single().GetProperty("message").GetString());
        Assert.Single(await StubMessagesTo(phone2));
        var listed = (await admin.GetFromJsonAsync<JsonElement>(M + "campaigns")).EnumerateArray().Single(c => c.GetProperty("id").GetGuid() == campaign);
        // After all messages are sent, the listed campaign reports status 3 and counts 2 messages
        // sent.
        Assert.Equal(3, listed.GetProperty("status").GetInt32());
        Assert.Equal(2, listed.GetProperty("sentCount").GetInt32());
    }

    [Fact]
    public async Task Campaign_PauseResumeCancel_APausedCampaignSendsNothing()
    {
        var admin = await Admin();
        // Sending stays disabled, so neither campaign launched below goes out before the test
        // pauses or cancels it.
        await LinkWhatsApp(admin, enabled: false);
        var template = await CreateTemplate(admin);
        var (pausedPhone, cancelledPhone, otherPhone) = (NewPhone(), NewPhone(), NewPhone());
        var paused = await Launch(admin, template, await Register(pausedPhone));
        var cancelled = await Launch(admin, template, await Register(cancelledPhone));

        var pause = await Body(await admin.PostAsync($"{M}campaigns/{paused}/pause", null));
        // Pausing a campaign that is already paused must report success false.
        var pauseAgain = await Body(await admin.PostAsync($"{M}campaigns/{paused}/pause", null));
        var cancel = await Body(await admin.PostAsync($"{M}campaigns/{cancelled}/cancel", null));
        // Sending is switched on only after the pause and the cancel are in place.
        await admin.PutAsJsonAsync(M + "settings", new { isEnabled = true });
        var other = await Launch(admin, template, await Register(otherPhone));
        // Waiting for a new campaign to be sent gives the background sender a run while sending is
        // enabled. The paused campaign is checked only after that.
        await WaitFor(async () => Statuses(await Messages(admin, other)).All(s => s == 1));

        Assert.True(pause.GetProperty("success").GetBoolean());
        Assert.False(pauseAgain.GetProperty("success").GetBoolean());
        Assert.True(cancel.GetProperty("success").GetBoolean());
        // The paused campaign's only message keeps status 0 and the cancelled campaign's message
        // shows 3, although sending was enabled.
        Assert.Equal(new[] { 0 }, Statuses(await Messages(admin, paused)));
        Assert.Equal(new[] { 3 }, Statuses(await Messages(admin, cancelled)));
        // Nothing reached the paused user's phone while the campaign was paused.
        Assert.Empty(await StubMessagesTo(pausedPhone));

        // After resuming, the paused campaign's message is sent exactly once. The cancelled
        // campaign still sends nothing.
        var resume = await Body(await admin.PostAsync($"{M}campaigns/{paused}/resume", null));
        await WaitFor(async () => Statuses(await Messages(admin, paused)).All(s => s == 1));
        Assert.True(resume.GetProperty("success").GetBoolean());
        Assert.Single(await StubMessagesTo(pausedPhone));
        Assert.Empty(await StubMessagesTo(cancelledPhone));
    }

    [Fact]
    public async Task MessageHistory_IsPagedAndFilteredByChannelAndPurpose()
    {
        var admin = await Admin();
        await LinkWhatsApp(admin);
        // Enables email on the SMTP port 2525 so that the forgot-password request below produces
        // an email entry in the history.
        await admin.PutAsJsonAsync(M + "email-settings",
            new { isEnabled = true, smtpHost = "127.0.0.1", smtpPort = 2525, fromEmail = "noreply@dorlalio.local" });
        var userId = await Register(NewPhone());
        var email = _factory.WithDb(db => db.Users.Single(u => u.Id == userId).Email);
        // The reply is not checked. The test later expects an email history entry for this address
        // with purpose 4.
        await _client.PostAsJsonAsync("/api/auth/forgot-password", new { emailOrPhone = email, channel = 0 });
        var campaign = await Launch(admin, await CreateTemplate(admin), userId);
        await WaitFor(async () => Statuses(await Messages(admin, campaign)).All(s => s == 1));

        // The channel filter accepts a name ("Email") as well as a number (channel=0). An unknown
        // name such as "Fax" returns 400.
        var emails = await admin.GetFromJsonAsync<JsonElement>(M + "message-history?channel=Email");
        // pageSize 1 limits items to one. Other tests add campaign sends to the same database, so
        // totalCount is only checked as at least 1.
        var campaignSends = await admin.GetFromJsonAsync<JsonElement>(M + "message-history?channel=0&purpose=1&page=1&pageSize=1");
        var wrong = await admin.GetAsync(M + "message-history?channel=Fax");

        var emailItems = emails.GetProperty("items").EnumerateArray().ToList();
        Assert.All(emailItems, i => Assert.Equal(1, i.GetProperty("channel").GetInt32()));
        Assert.Contains(emailItems, i => i.GetProperty("recipient").GetString() == email && i.GetProperty("purpose").GetInt32() == 4);
        var send = Assert.Single(campaignSends.GetProperty("items").EnumerateArray());
        // The one item must match the channel and purpose filters and belong to the user this test
        // registered.
        Assert.Equal((0, 1, userId), (send.GetProperty("channel").GetInt32(), send.GetProperty("purpose").GetInt32(), send.GetProperty("userId").GetString()));
        Assert.True(campaignSends.GetProperty("totalCount").GetInt32() >= 1);
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
    }

    [Fact]
    public async Task Register_QueuesTheAdminAlert_ThatTheWorkerSendsToAdminsWithAPhone()
    {
        var admin = await Admin();
        await LinkWhatsApp(admin);
        var adminPhone = NewPhone();
        // Gives the admin its own phone through /api/auth/me, which lets the registration alert
        // reach that number.
        await admin.PutAsJsonAsync("/api/auth/me", new { phoneNumber = adminPhone });
        // The Guid makes the name unique, so finding it in a message proves the message came from
        // this registration.
        var name = $"Newcomer {Guid.NewGuid():N}";

        await Register(NewPhone(), name);
        // The alert is sent in the background after registration, so the test polls the service
        // for a message to the admin's phone that contains the name.
        await WaitFor(async () => (await StubMessagesTo(adminPhone)).Any(m => m.GetProperty("message").GetString()!.Contains(name)));

        // The purpose filter also accepts a name. The alert must appear in the history with status
        // 1 and the new user's name in its body.
        var alerts = await admin.GetFromJsonAsync<JsonElement>(M + "message-history?purpose=AdminNewRegistration");
        Assert.Contains(alerts.GetProperty("items").EnumerateArray(),
            i => i.GetProperty("body").GetString()!.Contains(name) && i.GetProperty("status").GetInt32() == 1);
    }

    [Fact]
    public async Task Audience_SelectsByType_AndLeavesOutUsersWithoutAUsablePhone()
    {
        var admin = await Admin();
        // Posts a preview request and returns only its count.
        async Task<int> Count(object request)
            => (await Body(await admin.PostAsJsonAsync(M + "campaigns/preview", request))).GetProperty("count").GetInt32();
        // Takes baseline counts first, because other tests add users to the same database. The
        // assertions below compare differences, not absolute numbers.
        var (allBefore, activeBefore) = (await Count(new { audienceType = 0 }), await Count(new { audienceType = 2 }));

        var staff = await Register(NewPhone());
        var approved = await Register(NewPhone());
        // One user with the five-digit phone "12345" and one with no phone. Neither counts, so
        // audienceType 0 grows by 2, not 4.
        await Register("12345");
        await Register(null);
        // Changes the role straight in the database with ExecuteUpdate, bypassing the API.
        _factory.WithDb(db => db.Users.Where(u => u.Id == staff).ExecuteUpdate(s => s.SetProperty(u => u.Role, "CourtStaff")));
        _factory.Approve(approved);

        Assert.Equal(allBefore + 2, await Count(new { audienceType = 0 }));
        // Of the two users with valid phones, only the approved one is expected under audienceType
        // 2.
        Assert.Equal(activeBefore + 1, await Count(new { audienceType = 2 }));
        // Expects exactly one user for audienceType 1 with role 4. Of the users registered here,
        // only the staff user had its role changed.
        Assert.Equal(1, await Count(new { audienceType = 1, role = 4 }));
        // audienceType 1 with no role selects no one.
        Assert.Equal(0, await Count(new { audienceType = 1 }));
    }

    [Fact]
    public async Task AFailedSend_IsRecordedAsFailed()
    {
        var admin = await Admin();
        // The instance is created but never linked, so every send of this campaign fails.
        await LinkWhatsApp(admin, link: false);
        var userId = await Register(NewPhone());

        var campaign = await Launch(admin, await CreateTemplate(admin), userId);
        // Waits for status 2, the value the test name calls failed. The stored lastError must
        // mention "not linked".
        await WaitFor(async () => Statuses(await Messages(admin, campaign)).All(s => s == 2));

        var message = (await Messages(admin, campaign))[0];
        Assert.Contains("not linked", message.GetProperty("lastError").GetString());
        // The history also keeps the failed send with status 2 for this user under purpose
        // Campaign.
        var history = await admin.GetFromJsonAsync<JsonElement>(M + "message-history?purpose=Campaign");
        Assert.Contains(history.GetProperty("items").EnumerateArray(),
            i => i.GetProperty("userId").GetString() == userId && i.GetProperty("status").GetInt32() == 2);
    }

    [Fact]
    public async Task LoginCredentials_SetANewPasswordThatIsSentButNotStored()
    {
        var admin = await Admin();
        await LinkWhatsApp(admin);
        var phone = NewPhone();
        var userId = await Register(phone);
        // The user is approved before the credentials are sent. The new password is then used to
        // log in.
        _factory.Approve(userId);

        // Resolves the marketing service from a fresh DI scope and calls it directly instead of
        // through an HTTP route.
        using (var scope = _factory.Services.CreateScope())
            Assert.True((await scope.ServiceProvider.GetRequiredService<IWhatsAppMarketingService>().SendLoginCredentialsAsync(userId)).Success);

        var text = (await StubMessagesTo(phone)).Single().GetProperty("message").GetString()!;
        // Takes the password from the message line that begins with "Password: " and drops that
        // prefix.
        var password = text.Split('\n').Single(l => l.StartsWith("Password: "))["Password: ".Length..];
        var email = _factory.WithDb(db => db.Users.Single(u => u.Id == userId).Email!);
        // A successful login with the sent password shows the service actually set it on the
        // account.
        var login = await _client.Login(email, password);
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        // The log keeps only the short body "Login credentials", not the message text that holds
        // the password.
        Assert.Equal("Login credentials", _factory.WithDb(db => db.OutboundMessageLogs.Single(l => l.UserId == userId && l.Channel == OutboundMessageChannel.WhatsApp && l.Purpose == OutboundMessagePurpose.Notification).Body));
        // No stored outbound WhatsApp message body contains the password either.
        Assert.False(_factory.WithDb(db => db.WhatsAppOutboundMessages.Any(m => m.MessageBody.Contains(password))));
    }
}
