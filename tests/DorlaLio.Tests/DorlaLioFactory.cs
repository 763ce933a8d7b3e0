/*
 * Hosts the API in memory for the tests, using the repository's API folder as content root and a
 * PostgreSQL database named uniquely per factory instance. WithDb gives tests direct database
 * access in a fresh scope, and disposal deletes that database.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Tests;

/// <summary>The real program on a fresh PostgreSQL database of its own, dropped at the end.</summary>
public class DorlaLioFactory : WebApplicationFactory<Program>
{
    public const string AdminEmail = "admin@welmera.com";
    public const string AdminPassword = "Admin-Test-Pass1";

    /// <summary>
    /// Five levels up from the test output folder reaches the repository root.
    /// </summary>
    public static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    private readonly string _database = $"dorlalio_test_{Guid.NewGuid():N}";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(Path.Combine(RepositoryRoot, "src/DorlaLio.API"));
        builder.UseSetting("ConnectionStrings:DefaultConnection",
            $"Host=127.0.0.1;Port=5432;Database={_database};Username=dorlalio;Password=dorlalio");
        builder.UseSetting("Admin:Password", AdminPassword);
        builder.UseSetting("FileStorage:UploadPath", Path.Combine(Path.GetTempPath(), _database));
    }

    public T WithDb<T>(Func<AppDbContext, T> action)
    {
        using var scope = Services.CreateScope();
        return action(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    public override async ValueTask DisposeAsync()
    {
        // Runs before base disposal, which shuts down the service provider that WithDb needs.
        WithDb(db => db.Database.EnsureDeleted());
        await base.DisposeAsync();
    }
}
