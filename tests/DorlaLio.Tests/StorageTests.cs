/*
 * Runs the upload endpoints with Google Drive selected as the storage provider. It checks that
 * uploaded images come back as Drive image URLs the storage service can read back byte for byte.
 * DriveFactory extends the usual test factory by writing a throwaway service-account file and
 * pointing the FileStorage settings at it. StorageTests uploads an image as a payment receipt and
 * as an avatar, reads it back through IFileStorageService from a DI scope, and checks for a
 * matching media asset row. Text uploads are expected to be refused with 400.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.Tests;

/// <summary>The program with FileStorage:Provider=GoogleDrive and a service-account file made for the run.</summary>
public class DriveFactory : DorlaLioFactory
{
    /// <summary>
    /// A Guid in the file name gives each factory its own credentials file in the temp directory.
    /// </summary>
    public readonly string CredentialsPath = Path.Combine(Path.GetTempPath(), $"drive-sa-{Guid.NewGuid():N}.json");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The base configuration is applied first, and the FileStorage settings below are layered
        // on top.
        base.ConfigureWebHost(builder);
        // A fresh RSA key gives the credentials file a well-formed PKCS#8 PEM private key. The key
        // object is disposed once exported.
        using var rsa = RSA.Create(2048);
        File.WriteAllText(CredentialsPath, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account",
            ["project_id"] = "dorlalio-test",
            ["private_key_id"] = "test-key",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(),
            ["client_email"] = "uploader@dorlalio-test.iam.gserviceaccount.com",
            ["client_id"] = "1",
            ["token_uri"] = "https://oauth2.googleapis.com/token",
        }));
        builder.UseSetting("FileStorage:Provider", "GoogleDrive");
        builder.UseSetting("FileStorage:GoogleDriveCredentialsPath", CredentialsPath);
        builder.UseSetting("FileStorage:GoogleDriveFolderId", "test-folder");
    }
}

public class StorageTests : IClassFixture<DriveFactory>
{
    private readonly DriveFactory _factory;
    private readonly HttpClient _client;

    public StorageTests(DriveFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// Upload payload, later compared byte for byte with what the storage service returns.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    private static MultipartFormDataContent PngForm(string name)
    {
        var png = new ByteArrayContent(Png);
        png.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // The part is named "file", and the file name passed in supplies the extension.
        return new MultipartFormDataContent { { png, "file", name } };
    }

    /// <summary>
    /// Checks the upload answered 200 with a Drive image URL, that the storage service returns the
    /// same bytes as image/png, and that a MediaAssets row records the URL. It returns the URL for
    /// further checks.
    /// </summary>
    private async Task<string> AssertDriveHolds(HttpResponseMessage uploaded)
    {
        Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
        var url = (await uploaded.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("url").GetString()!;
        Assert.StartsWith("https://lh3.googleusercontent.com/d/", url);
        using var scope = _factory.Services.CreateScope();
        var held = await scope.ServiceProvider.GetRequiredService<IFileStorageService>().OpenReadAsync(url);
        Assert.NotNull(held);
        Assert.Equal("image/png", held.Value.ContentType);
        // The cast expects the service to return a MemoryStream; any other stream type throws and
        // fails the test.
        Assert.Equal(Png, ((MemoryStream)held.Value.Stream).ToArray());
        Assert.True(_factory.WithDb(db => db.MediaAssets.Any(a => a.Url == url)));
        return url;
    }

    [Fact]
    public async Task UploadPaymentReceipt_ThroughDrive_ReturnsDriveUrlOfAHeldFile_AndRefusesText()
    {
        var login = await _client.PostAsJsonAsync("/api/auth/login",
            new { email = DorlaLioFactory.AdminEmail, password = DorlaLioFactory.AdminPassword });
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("accessToken").GetString();
        // Set on this client's default headers, so the tournament creation and both uploads that
        // follow carry the admin token.
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var created = await _client.PostAsJsonAsync("/api/tournaments", new
        {
            name = "Drive Cup", startDate = DateTime.UtcNow.AddDays(10), endDate = DateTime.UtcNow.AddDays(12),
            location = "Cairo", tournamentType = "Singles", category = "Open", maxParticipants = 8,
        });
        var id = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("id").GetString();

        var uploaded = await _client.PostAsync($"/api/tournaments/{id}/payment-receipt", PngForm("receipt.png"));
        // A text part named receipt.txt must be refused with 400.
        var refused = await _client.PostAsync($"/api/tournaments/{id}/payment-receipt",
            new MultipartFormDataContent { { new StringContent("hello"), "file", "receipt.txt" } });

        await AssertDriveHolds(uploaded);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task UploadAvatar_ThroughDrive_ReturnsDriveUrlOfAHeldFile_AndRefusesText()
    {
        var uploaded = await _client.PostAsync("/api/auth/upload-avatar", PngForm("me.png"));
        var refused = await _client.PostAsync("/api/auth/upload-avatar",
            new MultipartFormDataContent { { new StringContent("hello"), "file", "notes.txt" } });

        var url = await AssertDriveHolds(uploaded);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        // A download that fails (here the stored content is gone) is no file, not an empty one.
        var stubDir = Environment.GetEnvironmentVariable("GOOGLE_DRIVE_STUB_DIR");
        // The stub directory falls back to google-drive-stub under the temp path when the variable
        // is blank. The stored file is named by the URL's last segment.
        File.Delete(Path.Combine(string.IsNullOrWhiteSpace(stubDir) ? Path.Combine(Path.GetTempPath(), "google-drive-stub") : stubDir, url.Split('/')[^1]));
        using var scope = _factory.Services.CreateScope();
        Assert.Null(await scope.ServiceProvider.GetRequiredService<IFileStorageService>().OpenReadAsync(url));
    }
}
