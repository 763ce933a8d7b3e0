/*
 * Wires the infrastructure layer into the dependency-injection container: it picks the database
 * provider from configuration, sets up Identity on that database and JWT bearer authentication,
 * and registers the application services. Required settings are read at call time, so a missing
 * connection string or JwtSettings section fails during startup rather than on the first request.
 * Most services are scoped, so within a request they share the single AppDbContext that
 * AddDbContext registers per scope. The file-storage implementation is chosen once here from
 * FileStorage:Provider.
 */
using System.Text;
using Google.Cloud.Storage.V1;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using DorlaLio.Application.Interfaces;
using DorlaLio.Application.Settings;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Services;

namespace DorlaLio.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // A missing DefaultConnection throws here, stopping startup before any service is
        // registered.
        var connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException("Connection string 'DefaultConnection' not found.");

        // Bound immediately because the JwtBearer setup below needs the issuer, audience and
        // secret while it builds its options; the same section is also registered through
        // Configure for classes that take IOptions<JwtSettings>.
        var jwtSettings = configuration.GetSection("JwtSettings").Get<JwtSettings>()
            ?? throw new InvalidOperationException("JwtSettings section not found.");

        services.Configure<JwtSettings>(configuration.GetSection("JwtSettings"));
        services.Configure<FileStorageSettings>(configuration.GetSection("FileStorage"));
        services.Configure<AppPublicSettings>(configuration.GetSection("App"));

        // The comparison ignores case, and any other value, including a missing key, selects SQL
        // Server.
        var usePostgres = string.Equals(configuration["Database:Provider"], "PostgreSQL", StringComparison.OrdinalIgnoreCase);
        // AppContext switches apply to the whole process, so this has to run before Npgsql first
        // reads or writes timestamps.
        if (usePostgres)
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        // PendingModelChangesWarning is ignored for both providers, so a model that differs from
        // the latest migration does not raise that warning.
        services.AddDbContext<AppDbContext>(options =>
            (usePostgres ? options.UseNpgsql(connectionString) : options.UseSqlServer(connectionString)).ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning)));

        services.AddIdentity<ApplicationUser, IdentityRole>(options =>
            {
                // Any characters are accepted, and only a minimum length of 4 applies; for example
                // "aaaa" passes.
                options.Password.RequireDigit = false;
                options.Password.RequireLowercase = false;
                options.Password.RequireUppercase = false;
                options.Password.RequireNonAlphanumeric = false;
                options.Password.RequiredLength = 4;
                // A second account with an email already in use is rejected by Identity.
                options.User.RequireUniqueEmail = true;
            })
            .AddEntityFrameworkStores<AppDbContext>()
            .AddDefaultTokenProviders();

        services.AddAuthentication(options =>
        {
            // With JWT set as both default schemes, [Authorize] endpoints authenticate from the
            // bearer token and answer unauthenticated calls with a 401 challenge.
            options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
            options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
        }).AddJwtBearer(options =>
        {
            // Issuer, audience, lifetime and signature are all checked; with a 5-minute ClockSkew,
            // a token that expired at 10:00 is still accepted until 10:05.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidIssuer = jwtSettings.Issuer,
                ValidAudience = jwtSettings.Audience,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSettings.Secret)),
                ClockSkew = TimeSpan.FromMinutes(5)
            };
            // Browser WebSocket and server-sent-event connections cannot send an Authorization
            // header, so hub clients pass the token in the access_token query string instead.
            options.Events = new Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    var accessToken = context.Request.Query["access_token"];
                    var path = context.HttpContext.Request.Path;

                    // StartsWithSegments matches whole segments: "/hubs/chat" qualifies but
                    // "/hubsx" does not, and other paths ignore the query token.
                    if (!string.IsNullOrEmpty(accessToken) && path.StartsWithSegments("/hubs"))
                    {
                        context.Token = accessToken;
                    }

                    return Task.CompletedTask;
                }
            };
        });

        services.AddAuthorization();

        // A typed client gets its HttpClient from the client factory and is created per
        // resolution.
        services.AddHttpClient<IContentTranslationService, MyMemoryTranslationService>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IAnalyticsService, AnalyticsService>();
        services.AddScoped<IPasswordResetService, PasswordResetService>();
        services.AddScoped<INewsService, NewsService>();
        services.AddScoped<ITournamentService, TournamentService>();
        services.AddScoped<ITournamentEventService, TournamentEventService>();
        services.AddScoped<ITournamentSubscriptionService, TournamentSubscriptionService>();
        services.AddScoped<IMatchService, MatchService>();
        services.AddScoped<IPlayerService, PlayerService>();
        services.AddScoped<IPredictionService, PredictionService>();
        services.AddScoped<IBookingService, BookingService>();
        services.AddScoped<IOrganizerService, OrganizerService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IAdminService, AdminService>();
        services.AddScoped<IStaffRoleRequestService, StaffRoleRequestService>();
        services.AddScoped<IStaffPortalService, StaffPortalService>();
        services.AddScoped<IStatsService, StatsService>();
        services.AddScoped<IUserFollowService, UserFollowService>();
        services.AddScoped<IFollowerNotifyService, FollowerNotifyService>();
        services.AddScoped<IProfileService, ProfileService>();
        // "Gcs" and "GoogleCloudStorage" select cloud storage, "GoogleDrive" selects Drive, and
        // anything else, including a missing key or an unrecognised name, falls back to local
        // storage, all compared without case.
        var fileProvider = configuration.GetSection("FileStorage")["Provider"] ?? "Local";
        if (string.Equals(fileProvider, "Gcs", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileProvider, "GoogleCloudStorage", StringComparison.OrdinalIgnoreCase))
        {
            services.AddScoped<IFileStorageService, GcsFileStorageService>();
        }
        else if (string.Equals(fileProvider, "GoogleDrive", StringComparison.OrdinalIgnoreCase))
            services.AddScoped<IFileStorageService, GoogleDriveFileStorageService>();
        else
            services.AddScoped<IFileStorageService, LocalFileStorageService>();
        services.AddScoped<IAdBannerService, AdBannerService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IContentDisplayService, ContentDisplayService>();
        services.AddHttpClient<ISmmControlClient, Integrations.SmmControlClient>();
        services.AddScoped<IEmailSender, SmtpEmailSender>();
        services.AddScoped<IWhatsAppMarketingService, WhatsAppMarketingService>();
        // A hosted service is created once by the host and runs for the application's lifetime, so
        // it does not share any request's scope.
        services.AddHostedService<MarketingMessageWorker>();
        services.AddScoped<IContentBackfillService, ContentBackfillService>();

        return services;
    }
}
