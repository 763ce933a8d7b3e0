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
    public readonly string CredentialsPath = Path.Combine(Path.GetTempPath(), $"drive-sa-{Guid.NewGuid():N}.json");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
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

    // The payment-receipt upload (TournamentsController) is not in the build yet; its test comes with the tournaments issue.
    [Fact]
    public async Task UploadAvatar_ThroughDrive_ReturnsDriveUrlOfAHeldFile_AndRefusesText()
    {
        var bytes = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        var png = new ByteArrayContent(bytes);
        png.Headers.ContentType = new MediaTypeHeaderValue("image/png");

        var uploaded = await _client.PostAsync("/api/auth/upload-avatar", new MultipartFormDataContent { { png, "file", "me.png" } });
        var refused = await _client.PostAsync("/api/auth/upload-avatar",
            new MultipartFormDataContent { { new StringContent("hello"), "file", "notes.txt" } });

        Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);
        var url = (await uploaded.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("url").GetString()!;
        Assert.StartsWith("https://lh3.googleusercontent.com/d/", url);
        using var scope = _factory.Services.CreateScope();
        var held = await scope.ServiceProvider.GetRequiredService<IFileStorageService>().OpenReadAsync(url);
        Assert.NotNull(held);
        Assert.Equal("image/png", held.Value.ContentType);
        Assert.Equal(bytes, ((MemoryStream)held.Value.Stream).ToArray());
        Assert.True(_factory.WithDb(db => db.MediaAssets.Any(a => a.Url == url && a.UploadedByUserId == "registration")));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }
}
