/*
 * Configures and starts the API host. Services are registered first. The built app then serves
 * uploaded files, runs authentication before authorization, and maps the controllers and the
 * live-score hub. Before accepting requests it prepares the database and seeds a first admin, and
 * startup fails if that admin cannot be created.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using DorlaLio.API.Hubs;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddInfrastructure(builder.Configuration);
builder.Services.AddSignalR();
// A single notifier instance serves the whole app and holds only the IHubContext.
builder.Services.AddSingleton<ILiveScoreNotifier, LiveScoreNotifier>();

var app = builder.Build();

// Path.Combine keeps a relative setting under the content root, so the default resolves to the
// root plus wwwroot/uploads, while an absolute setting replaces the root entirely.
var uploadPath = Path.Combine(app.Environment.ContentRootPath, app.Configuration["FileStorage:UploadPath"] ?? "wwwroot/uploads");
// PhysicalFileProvider throws if its root folder does not exist, so the folder is created first;
// this does nothing when the folder is already there.
Directory.CreateDirectory(uploadPath);
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(uploadPath),
    RequestPath = "/uploads"
});

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapHub<LiveScoreHub>("/hubs/live-scores");

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    // EnsureCreatedAsync returns true only when it has just created the database, so the
    // constraint drop runs once, on a fresh database.
    if (await db.Database.EnsureCreatedAsync())
        // Match seats hold Guid.Empty for a player not known yet: no constraint on MatchPlayers.PlayerProfileId.
        await db.Database.ExecuteSqlRawAsync("ALTER TABLE \"MatchPlayers\" DROP CONSTRAINT \"FK_MatchPlayers_PlayerProfiles_PlayerProfileId\"");

    // First admin: created from settings when no Admin exists yet.
    var adminEmail = app.Configuration["Admin:Email"];
    var adminPassword = app.Configuration["Admin:Password"];
    var adminRole = UserRole.Admin.ToString();
    // This check runs on every start: a blank email or password skips seeding, and any user whose
    // Role string is "Admin" prevents it.
    if (!string.IsNullOrWhiteSpace(adminEmail) && !string.IsNullOrWhiteSpace(adminPassword)
        && !await db.Users.AnyAsync(u => u.Role == adminRole))
    {
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
        var admin = new ApplicationUser
        {
            UserName = adminEmail,
            Email = adminEmail,
            EmailConfirmed = true,
            FullName = app.Configuration["Admin:FullName"] ?? "Administrator",
            Role = adminRole
        };
        var created = await userManager.CreateAsync(admin, adminPassword);
        if (!created.Succeeded)
            throw new InvalidOperationException("First admin could not be created: "
                + string.Join(" ", created.Errors.Select(e => e.Description)));
    }
}

app.Run();

public partial class Program
{
}
