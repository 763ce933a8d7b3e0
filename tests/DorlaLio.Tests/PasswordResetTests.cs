/*
 * Exercises both password-reset channels end to end through the factory's client. The email test
 * saves SMTP settings that point at a local sink and then pulls the reset token out of the message
 * file the sink writes. The code test creates and links an instance on an external messaging stub
 * over real HTTP, configures the app to use it, and reads the six-digit code back from the stub's
 * message log. Both tests register and approve a unique user, check that a corrupted token or code
 * is rejected, apply the real one, and then log in with the new password.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Tests;

/// <summary>Both reset channels, through the SMTP sink and the SMM Control stand-in that scripts/stubs.sh starts.</summary>
public class PasswordResetTests : IClassFixture<DorlaLioFactory>
{
    private const string SmmBaseUrl = "http://127.0.0.1:5101/api";
    /// <summary>
    /// Mail files from earlier tests stay in this folder, so a test finds its own mail by recipient
    /// header; a unique address per run keeps Single from matching more than one file.
    /// </summary>
    private static readonly string MailDir = Path.Combine(DorlaLioFactory.RepositoryRoot, "stubs/smtp-sink/maildir/new");

    private readonly DorlaLioFactory _factory;
    private readonly HttpClient _client;
    /// <summary>
    /// This client is separate from the factory-created one because the stub is reached over the
    /// network, not through the in-process test server.
    /// </summary>
    private readonly HttpClient _stub = new();

    public PasswordResetTests(DorlaLioFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    private async Task Register(string email, string phone) => _factory.Approve(await _client.Register(email, "Reset User", phone));

    [Fact]
    public async Task ForgotByEmail_SendsALink_WhoseTokenResetsThePassword()
    {
        _factory.WithDb(db =>
        {
            db.EmailSettings.Add(new EmailSettings
            {
                IsEnabled = true, SmtpHost = "127.0.0.1", SmtpPort = 2525, FromEmail = "noreply@dorlalio.local", FromName = "DorlaLio"
            });
            return db.SaveChanges();
        });
        var email = $"mail.{Guid.NewGuid():N}@example.com";
        await Register(email, "01000000001");

        var forgot = await _client.PostAsJsonAsync("/api/auth/forgot-password", new { emailOrPhone = email, channel = 0 });
        Assert.Equal(HttpStatusCode.OK, forgot.StatusCode);

        // The sink stores one raw message per file, and the recipient header is used to pick the
        // right one.
        var mail = Directory.GetFiles(MailDir).Select(File.ReadAllText).Single(m => m.Contains($"X-RcptTo: {email}"));
        // The headers end at the first blank line, and the body is line-wrapped base64, so
        // newlines are stripped before decoding.
        var body = Encoding.UTF8.GetString(Convert.FromBase64String(mail[(mail.IndexOf("\n\n", StringComparison.Ordinal) + 2)..].Replace("\n", "")));
        // The token is URL-escaped inside the link and must be unescaped before it is posted back.
        var token = Uri.UnescapeDataString(Regex.Match(body, @"token=(\S+)").Groups[1].Value);

        // Appending one character guarantees a token that differs from the issued one, so the
        // request must fail.
        var wrong = await _client.PostAsJsonAsync("/api/auth/reset-password", new { email, token = token + "x", newPassword = "bytoken1" });
        var reset = await _client.PostAsJsonAsync("/api/auth/reset-password", new { email, token, newPassword = "bytoken1" });

        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _client.Login(email, "bytoken1")).StatusCode);
    }

    [Fact]
    public async Task ForgotByWhatsApp_SendsACode_ThatResets_AndRevokesRefreshTokens()
    {
        var accessToken = Guid.NewGuid().ToString("N");
        var created = await _stub.GetFromJsonAsync<JsonElement>($"{SmmBaseUrl}/create_instance?access_token={accessToken}");
        var instanceId = created.GetProperty("instance_id").GetString()!;
        (await _stub.PostAsync($"http://127.0.0.1:5101/stub/instances/{instanceId}/link", null)).EnsureSuccessStatusCode();
        _factory.WithDb(db =>
        {
            db.WhatsAppSettings.Add(new WhatsAppSettings { IsEnabled = true, InstanceId = instanceId, AccessToken = accessToken, ApiBaseUrl = SmmBaseUrl });
            return db.SaveChanges();
        });
        var email = $"wa.{Guid.NewGuid():N}@example.com";
        // The phone is an 11-digit local number, for example 010 followed by 12345678.
        var phone = "010" + Random.Shared.Next(10000000, 99999999);
        await Register(email, phone);
        var login = await Body(await _client.Login(email, "secret1"));

        var forgot = await _client.PostAsJsonAsync("/api/auth/forgot-password", new { emailOrPhone = phone, channel = 1 });
        Assert.Equal(HttpStatusCode.OK, forgot.StatusCode);
        var messages = await _stub.GetFromJsonAsync<JsonElement>("http://127.0.0.1:5101/stub/messages");
        // The stub logs the number with the leading 0 replaced by 20, so 01012345678 becomes
        // 201012345678. Last picks the newest message in case several went to that number.
        var message = messages.EnumerateArray().Last(m => m.GetProperty("number").GetString() == "20" + phone[1..]);
        var otp = Regex.Match(message.GetProperty("message").GetString()!, @"\b\d{6}\b").Value;

        var wrong = await _client.PostAsJsonAsync("/api/auth/reset-password",
            new { emailOrPhone = phone, otp = otp == "000000" ? "111111" : "000000", newPassword = "bycode1" });
        var reset = await _client.PostAsJsonAsync("/api/auth/reset-password", new { emailOrPhone = phone, otp, newPassword = "bycode1" });
        // The refresh token was issued at login, before the reset. A BadRequest here shows the
        // reset revoked it.
        var refresh = await _client.PostAsJsonAsync("/api/auth/refresh",
            new { refreshToken = login.GetProperty("data").GetProperty("refreshToken").GetString() });

        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _client.Login(email, "bycode1")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, refresh.StatusCode);
    }
}
