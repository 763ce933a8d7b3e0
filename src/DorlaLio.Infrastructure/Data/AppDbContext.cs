/*
 * Entity Framework Core context for the application. It extends the ASP.NET Core Identity context
 * for ApplicationUser and exposes one DbSet per domain table. ConfigureConventions gives every
 * decimal property precision 18 and scale 2. OnModelCreating first applies the Identity schema and
 * then maps explicit relationships: the one-to-one match result, the optional player link on match
 * seats, order items, and the tables owned by a tournament.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Data;

public class AppDbContext : IdentityDbContext<ApplicationUser>
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each set is an expression-bodied property over Set&lt;T&gt;(), so every access returns the
    /// context's set rather than a stored field.
    /// </summary>
    public DbSet<Tournament> Tournaments => Set<Tournament>();
    public DbSet<TournamentEvent> TournamentEvents => Set<TournamentEvent>();
    public DbSet<TournamentAgeCategory> TournamentAgeCategories => Set<TournamentAgeCategory>();
    public DbSet<TournamentSubscription> TournamentSubscriptions => Set<TournamentSubscription>();
    public DbSet<TournamentStaffAssignment> TournamentStaffAssignments => Set<TournamentStaffAssignment>();
    public DbSet<Match> Matches => Set<Match>();
    public DbSet<MatchPlayer> MatchPlayers => Set<MatchPlayer>();
    public DbSet<MatchResult> MatchResults => Set<MatchResult>();
    public DbSet<DoublesPair> DoublesPairs => Set<DoublesPair>();
    public DbSet<LeaderboardMatch> LeaderboardMatches => Set<LeaderboardMatch>();
    public DbSet<Prediction> Predictions => Set<Prediction>();
    public DbSet<TournamentPredictionEntry> TournamentPredictionEntries => Set<TournamentPredictionEntry>();
    public DbSet<TournamentPredictionEntryPlayer> TournamentPredictionEntryPlayers => Set<TournamentPredictionEntryPlayer>();
    public DbSet<StaffRoleRequest> StaffRoleRequests => Set<StaffRoleRequest>();
    public DbSet<PlayerProfile> PlayerProfiles => Set<PlayerProfile>();
    public DbSet<OrganizerProfile> OrganizerProfiles => Set<OrganizerProfile>();
    public DbSet<Court> Courts => Set<Court>();
    public DbSet<CourtStaffAssignment> CourtStaffAssignments => Set<CourtStaffAssignment>();
    public DbSet<Booking> Bookings => Set<Booking>();
    public DbSet<Notification> Notifications => Set<Notification>();
    public DbSet<UserFavorite> UserFavorites => Set<UserFavorite>();
    public DbSet<NewsArticle> NewsArticles => Set<NewsArticle>();
    public DbSet<NewsCategory> NewsCategories => Set<NewsCategory>();
    public DbSet<AdBanner> AdBanners => Set<AdBanner>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ShopSettings> ShopSettings => Set<ShopSettings>();
    public DbSet<ShopOrder> ShopOrders => Set<ShopOrder>();
    public DbSet<MediaAsset> MediaAssets => Set<MediaAsset>();
    public DbSet<PlatformDisplaySettings> PlatformDisplaySettings => Set<PlatformDisplaySettings>();
    public DbSet<SiteVisit> SiteVisits => Set<SiteVisit>();
    public DbSet<UserLoginEvent> UserLoginEvents => Set<UserLoginEvent>();
    public DbSet<PasswordResetChallenge> PasswordResetChallenges => Set<PasswordResetChallenge>();
    public DbSet<OutboundMessageLog> OutboundMessageLogs => Set<OutboundMessageLog>();
    public DbSet<WhatsAppOutboundMessage> WhatsAppOutboundMessages => Set<WhatsAppOutboundMessage>();
    public DbSet<WhatsAppSettings> WhatsAppSettings => Set<WhatsAppSettings>();
    public DbSet<WhatsAppTemplate> WhatsAppTemplates => Set<WhatsAppTemplate>();
    public DbSet<WhatsAppCampaign> WhatsAppCampaigns => Set<WhatsAppCampaign>();
    public DbSet<EmailSettings> EmailSettings => Set<EmailSettings>();
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Applies to every decimal in the model, such as TotalPrice, HourlyRate and
        // DiscountPercent, so they are stored with two decimal places; a setting on a single
        // property takes precedence over this convention.
        configurationBuilder.Properties<decimal>().HavePrecision(18, 2);
    }

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // This call must run first, because the Identity base configures the user, role and claim
        // tables that the mappings below add to.
        base.OnModelCreating(builder);

        // A one-to-one link with no navigation back from MatchResult; the foreign key is
        // MatchResult.MatchId, so each match has at most one result row.
        builder.Entity<Match>().HasOne(m => m.Result).WithOne().HasForeignKey<MatchResult>(r => r.MatchId);
        // Deleting a winner's player profile clears WinnerPlayerProfileId instead of deleting the
        // result.
        builder.Entity<MatchResult>().HasOne(r => r.WinnerPlayerProfile).WithMany().HasForeignKey(r => r.WinnerPlayerProfileId).OnDelete(DeleteBehavior.SetNull);
        // The player link is declared optional; per MatchPlayer, an empty seat carries Guid.Empty
        // as its profile id.
        builder.Entity<MatchPlayer>().HasOne(p => p.PlayerProfile).WithMany().HasForeignKey(p => p.PlayerProfileId).IsRequired(false);
        // The database never generates MatchPlayer ids, so any code that creates a seat must
        // assign its Id before saving.
        builder.Entity<MatchPlayer>().Property(p => p.Id).ValueGeneratedNever();
        // Items are linked by OrderId with no navigation back to the order; OrderId is a
        // non-nullable Guid, so the relationship is required and, by EF convention, deleting an
        // order deletes its items.
        builder.Entity<ShopOrder>().HasMany(o => o.Items).WithOne().HasForeignKey(i => i.OrderId);
        // A tournament's events, age categories and subscriptions go with it (DeleteTournamentAsync removes only the tournament).
        builder.Entity<TournamentEvent>().HasOne<Tournament>().WithMany().HasForeignKey(e => e.TournamentId);
        // HasOne<Tournament>() with no navigation on either side, so the link exists only as the
        // TournamentId foreign key.
        builder.Entity<TournamentAgeCategory>().HasOne<Tournament>().WithMany().HasForeignKey(c => c.TournamentId);
        builder.Entity<TournamentSubscription>().HasOne<Tournament>().WithMany().HasForeignKey(s => s.TournamentId);
    }
}
