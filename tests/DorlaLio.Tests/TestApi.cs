using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Entities;

namespace DorlaLio.Tests;

/// <summary>HTTP and account helpers the test classes share (imported with a global using static).</summary>
public static class TestApi
{
    public static async Task<JsonElement> Body(HttpResponseMessage response)
        => await response.Content.ReadFromJsonAsync<JsonElement>();

    public static async Task<JsonElement> Data(HttpResponseMessage response)
        => (await Body(response)).GetProperty("data");

    public static string Message(JsonElement body) => body.GetProperty("message").GetString()!;

    /// <summary>Sends <paramref name="body"/> as JSON, with a bearer token when one is given.</summary>
    public static Task<HttpResponseMessage> Send(this HttpClient client, HttpMethod method, string url, string? token = null, object? body = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) };
        if (token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client.SendAsync(request);
    }

    public static Task<HttpResponseMessage> Login(this HttpClient client, string email, string password)
        => client.PostAsJsonAsync("/api/auth/login", new { email, password });

    /// <summary>A login that must succeed; returns its data.</summary>
    public static async Task<JsonElement> LoginOk(this HttpClient client, string email, string password = "secret1")
    {
        var response = await client.Login(email, password);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await Data(response);
    }

    public static async Task<string> Token(this HttpClient client, string email, string password = "secret1")
        => (await client.LoginOk(email, password)).GetProperty("accessToken").GetString()!;

    public static Task<string> AdminToken(this HttpClient client) => client.Token(DorlaLioFactory.AdminEmail, DorlaLioFactory.AdminPassword);

    /// <summary>A new client of the program that sends <paramref name="token"/> on every request.</summary>
    public static HttpClient Authorized(this DorlaLioFactory factory, string token)
    {
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>Self-registration (a pending account with a player profile); returns the user id.</summary>
    public static async Task<string> Register(this HttpClient client, string email, string fullName, string? phone = null)
    {
        var response = await client.PostAsJsonAsync("/api/auth/register", new { fullName, email, password = "secret1", phoneNumber = phone });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await Data(response)).GetProperty("userId").GetString()!;
    }

    /// <summary>Approves the account the way an admin does (pending flag cleared).</summary>
    public static void Approve(this DorlaLioFactory factory, string userId)
        => factory.WithDb(db => db.Users.Where(u => u.Id == userId).ExecuteUpdate(s => s.SetProperty(u => u.PendingApproval, false)));

    /// <summary>Makes the user an organizer the way the code models it: Role and an OrganizerProfiles row.</summary>
    public static void MakeOrganizer(this DorlaLioFactory factory, string userId) => factory.WithDb(db =>
    {
        db.Users.Single(u => u.Id == userId).Role = "Organizer";
        db.OrganizerProfiles.Add(new OrganizerProfile { Id = Guid.NewGuid(), UserId = userId, CompanyName = "Org Co", CreatedAt = DateTime.UtcNow });
        return db.SaveChanges();
    });
}
