/*
 * Fills the database with a fixed set of demo data for a tennis platform: news, courts, player
 * accounts with profiles, tournaments with matches and results, media assets, and ad banners.
 * SeedAsync is the only entry point. It resolves services from a fresh scope and calls one helper
 * per section, in an order where matches come after players, courts and tournaments, because they
 * need all three. Each helper counts what is already stored and adds only enough rows to reach its
 * target, so running the seed again tops up sections instead of duplicating them. Most generated
 * values come from index arithmetic over the static arrays below.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Identity;
using System.Text.RegularExpressions;
using Match = DorlaLio.Domain.Entities.Match;

namespace DorlaLio.Infrastructure.Data;

/// <summary>Bulk demo seed — at least 20 rows per section including news &amp; full media library.</summary>
public static class BulkDemoDataSeeder
{
    /// <summary>
    /// Row target for courts, players and tournaments, and the fixed banner count; news, media and
    /// matches per tournament have their own targets below.
    /// </summary>
    public const int TargetCount = 20;
    public const int NewsTargetCount = 100;
    public const int MediaTargetCount = 100;
    public const int MatchesPerTournament = 20;

    private static readonly string[] Surfaces =
        ["صلبة", "تراب", "عشب", "سجاد"];

    private static readonly string[] Locations =
    [
        "أكاديمية إكليبس — القاهرة الجديدة",
        "إكليبس أرينا — التجمع الخامس",
        "نادي الجزيرة — الزمالك",
        "مدينة نصر الرياضية",
        "الإسكندرية — سموحة",
        "6 أكتوبر — أكاديمية النخبة"
    ];

    private static readonly string[] PlayerNames =
    [
        "أحمد محمود", "محمد علي", "كريم حسن", "يوسف إبراهيم", "عمر خالد",
        "سارة أحمد", "نور محمد", "ليلى حسين", "مريم سعيد", "هند كمال",
        "Alex Mercer", "Jordan Blake", "Carlos Vega", "Hiro Tanaka", "Lucas Martin",
        "Emma Wilson", "Sofia Rossi", "Marco Silva", "Nina Patel", "David Chen"
    ];

    /// <summary>
    /// Holds as many entries as PlayerNames, and both are indexed by i % Length, so seeded player i
    /// gets the name and country at the same position.
    /// </summary>
    private static readonly string[] Countries =
    [
        "مصر", "مصر", "مصر", "مصر", "مصر", "مصر", "مصر", "مصر", "مصر", "مصر",
        "USA", "GBR", "ESP", "JPN", "FRA", "AUS", "ITA", "BRA", "IND", "CHN"
    ];

    private static readonly string[] TournamentNames =
    [
        "بطولة إكليبس المفتوحة", "دوري الصيف المصري", "كأس القاهرة للتنس", "بطولة الناشئين تحت 18",
        "بطولة السيدات المفتوحة", "تحدي المحترفين", "بطولة التجمع الخامس", "كأس الإسكندرية",
        "بطولة رمضان الخيرية", "دوري الشركات", "بطولة الزمالك المفتوحة", "كأس 6 أكتوبر",
        "بطولة المدارس", "تحدي الأزواج المختلطة", "بطولة الهواة", "كأس أكاديمية إكليبس",
        "بطولة المحترفين الصيفية", "دوري النخبة", "بطولة الجمهورية", "كأس البطلة الذهبية"
    ];

    private static readonly string[] NewsTitles =
    [
        "إكليبس تطلق موسم البطولات 2026", "نتائج نصف نهائي البطولة الاقتصادية",
        "لاعب مصري يتأهل لنهائي دوري الصيف", "افتتاح ملعب جديد في التجمع الخامس",
        "دليلك الكامل لحجز الملاعب عبر المنصة", "بطولة الناشئين تسجل رقماً قياسياً في المشاركة",
        "تغطية حية: مباراة النهائي الكبرى", "تدريبات مكثفة قبل كأس القاهرة",
        "لقاء حصري مع بطل إكليبس المفتوحة", "نصائح لتحسين الإرسال في التنس",
        "نتائج الأسبوع: أبرز المباريات", "إعلان جوائز بطولة السيدات",
        "كيف تتابع نتائج مباشرة على المنصة", "استعدادات ملعب المركز لاستضافة البطولة",
        "تقرير: نمو مشاركة اللاعبين 40%", "ورشة عمل للحكام الشباب",
        "بطولة الشركات: الفرق المشاركة", "صور اليوم من معرض الوسائط",
        "جدول مباريات الأسبوع القادم", "مرحباً بكم في منصة ECLIPSE Tennis"
    ];

    /// <summary>
    /// Entries repeat, and rounds are picked by match index alone, so the same round label can
    /// appear several times within one tournament.
    /// </summary>
    private static readonly string[] Rounds =
    [
        "دور الـ32", "دور الـ16", "دور الـ16", "ربع النهائي", "ربع النهائي", "نصف النهائي",
        "نصف النهائي", "النهائي", "المركز الثالث", "مجموعات — الجولة 1",
        "مجموعات — الجولة 2", "مجموعات — الجولة 3", "دور التأهيل", "دور التأهيل",
        "دور الـ8", "دور الـ8", "ربع النهائي", "نصف النهائي", "النهائي", "مباراة افتتاحية"
    ];

    /// <summary>
    /// Returns how many rows each section added, plus the totals stored afterwards for the main
    /// sections; banners get an added count but no total.
    /// </summary>
    public static async Task<DemoSeedResult> SeedAsync(IServiceProvider serviceProvider)
    {
        // Scoped services such as the DbContext and UserManager must come from a scope, and
        // disposing it at the end releases them.
        using var scope = serviceProvider.CreateScope();
        var services = scope.ServiceProvider;
        var logger = services.GetRequiredService<ILogger<AppDbContext>>();
        var db = services.GetRequiredService<AppDbContext>();
        var userManager = services.GetRequiredService<UserManager<ApplicationUser>>();

        logger.LogInformation("Bulk demo seed starting (target {Target} per section)...", TargetCount);

        // Falls back to the first user when the named admin is missing; FirstAsync throws if there
        // are no users at all, so at least one account must exist first.
        var admin = await userManager.FindByEmailAsync("admin@welmera.com")
                    ?? await userManager.Users.FirstAsync();

        var organizerProfile = await db.OrganizerProfiles.FirstOrDefaultAsync();
        if (organizerProfile is null)
            organizerProfile = await CreateOrganizerAsync(db, userManager, admin);

        var result = new DemoSeedResult();
        var now = DateTime.UtcNow;

        // Each helper saves its own rows, so counts read by later helpers see them. Matches must
        // run after players, courts and tournaments, because it reads courts and tournaments back
        // from the database.
        result.NewsAdded = await SeedNewsAsync(db, admin.Id, now);
        result.CourtsAdded = await SeedCourtsAsync(db, now);
        var (playersAdded, players) = await SeedPlayersAsync(db, userManager, now);
        result.PlayersAdded = playersAdded;
        result.TournamentsAdded = await SeedTournamentsAsync(db, organizerProfile.Id, now);
        result.MatchesAdded = await SeedMatchesAsync(db, players, now);
        result.MediaAdded = await SeedMediaAsync(db, admin.Id, now);
        result.BannersAdded = await SeedBannersAsync(db, now);

        // Flushes anything still tracked so that the totals below reflect every section.
        await db.SaveChangesAsync();

        result.NewsTotal = await db.NewsArticles.CountAsync();
        result.PlayersTotal = await db.PlayerProfiles.CountAsync();
        result.TournamentsTotal = await db.Tournaments.CountAsync();
        result.MatchesTotal = await db.Matches.CountAsync();
        result.CourtsTotal = await db.Courts.CountAsync();
        result.MediaTotal = await db.MediaAssets.CountAsync();

        logger.LogInformation(
            "Bulk demo seed done. News +{News} Courts +{Courts} Players +{Players} Tournaments +{T} Matches +{M} Media +{Media}",
            result.NewsAdded, result.CourtsAdded, result.PlayersAdded,
            result.TournamentsAdded, result.MatchesAdded, result.MediaAdded);

        return result;
    }

    /// <summary>
    /// Reuses an existing organizer account by email and only creates the user when none is found;
    /// a new profile is always attached and saved right away, so its Id can be used for
    /// tournaments.
    /// </summary>
    private static async Task<OrganizerProfile> CreateOrganizerAsync(
        AppDbContext db, UserManager<ApplicationUser> userManager, ApplicationUser admin)
    {
        var orgUser = await userManager.FindByEmailAsync("organizer@welmera.com");
        if (orgUser is null)
        {
            orgUser = new ApplicationUser
            {
                UserName = "organizer@welmera.com",
                Email = "organizer@welmera.com",
                FullName = "Welmera Organizer",
                Role = UserRole.Organizer.ToString(),
                EmailConfirmed = true
            };
            await userManager.CreateAsync(orgUser, "Organizer@123");
        }

        var profile = new OrganizerProfile
        {
            Id = Guid.NewGuid(), UserId = orgUser.Id,
            CompanyName = "Welmera", Bio = "منظم البطولات الرسمي لمنصة إكليبس.",
            Website = "https://tennis.example", CreatedAt = DateTime.UtcNow
        };
        db.OrganizerProfiles.Add(profile);
        await db.SaveChangesAsync();
        return profile;
    }

    /// <summary>
    /// Tops news up to NewsTargetCount; existing articles are left unchanged, and new numbering
    /// continues after them.
    /// </summary>
    private static async Task<int> SeedNewsAsync(AppDbContext db, string authorId, DateTime now)
    {
        var existing = await db.NewsArticles.CountAsync();
        if (existing >= NewsTargetCount) return 0;

        var categories = await db.NewsCategories.ToListAsync();
        // Four default categories are created only when none exist; they are saved before any
        // article is added, so their Ids can be used as foreign keys.
        if (categories.Count == 0)
        {
            categories.AddRange(
            [
                new NewsCategory { Id = Guid.NewGuid(), Name = "بطولات", Slug = "tournaments", Description = "أخبار البطولات" },
                new NewsCategory { Id = Guid.NewGuid(), Name = "لاعبون", Slug = "players", Description = "أخبار اللاعبين" },
                new NewsCategory { Id = Guid.NewGuid(), Name = "منصة", Slug = "platform", Description = "أخبار المنصة" },
                new NewsCategory { Id = Guid.NewGuid(), Name = "تدريب", Slug = "training", Description = "نصائح وتدريب" }
            ]);
            db.NewsCategories.AddRange(categories);
            await db.SaveChangesAsync();
        }

        var toAdd = NewsTargetCount - existing;
        for (var i = 0; i < toAdd; i++)
        {
            // n is the article's overall number. For example, with existing = 0 and i = 20, n = 21
            // and titleIdx = 0, so the first title is reused with the report number 21 appended;
            // the first 20 articles keep their bare titles.
            var n = existing + i + 1;
            var titleIdx = (existing + i) % NewsTitles.Length;
            var baseTitle = NewsTitles[titleIdx];
            var title = n > NewsTitles.Length ? $"{baseTitle} — تقرير {n}" : baseTitle;
            // Categories rotate on i, not on n, so a top-up run starts again from the first
            // category.
            var cat = categories[i % categories.Count];
            // Publish dates step back one day per article, starting yesterday, so the newest
            // article comes first.
            var pub = now.AddDays(-(i + 1));

            db.NewsArticles.Add(new NewsArticle
            {
                Id = Guid.NewGuid(),
                Title = title,
                Slug = $"news-demo-{n}-{SlugPart(title)}",
                Summary = $"ملخص: {title} — تغطية شاملة من فريق إكليبس للتنس.",
                Content = BuildNewsContent(title, titleIdx),
                ImageUrl = ImageAt(titleIdx),
                CategoryId = cat.Id,
                AuthorId = authorId,
                IsPublished = true,
                PublishedAt = pub,
                CreatedAt = pub,
                UpdatedAt = pub,
            });
        }

        await db.SaveChangesAsync();
        return toAdd;
    }

    /// <summary>
    /// Tops courts up to TargetCount, all active, open 8 to 23 in 60-minute slots.
    /// </summary>
    private static async Task<int> SeedCourtsAsync(AppDbContext db, DateTime now)
    {
        var existing = await db.Courts.CountAsync();
        if (existing >= TargetCount) return 0;

        var toAdd = TargetCount - existing;
        for (var i = 0; i < toAdd; i++)
        {
            var n = existing + i + 1;
            // Surface and location cycle on i while the name number uses n, so after a partial
            // earlier seed the surface sequence restarts at the first entry.
            db.Courts.Add(new Court
            {
                Id = Guid.NewGuid(),
                Name = $"ملعب {n} — {Surfaces[i % Surfaces.Length]}",
                Surface = Surfaces[i % Surfaces.Length],
                Location = Locations[i % Locations.Length],
                HourlyRate = 150 + n * 25m,
                IsActive = true,
                ImageUrl = ImageAt(i + 3),
                OpenHour = 8, CloseHour = 23, SlotMinutes = 60,
            });
        }

        await db.SaveChangesAsync();
        return toAdd;
    }

    /// <summary>
    /// Returns every profile, existing plus new, because SeedMatchesAsync draws match opponents
    /// from this list.
    /// </summary>
    private static async Task<(int Added, List<PlayerProfile> All)> SeedPlayersAsync(
        AppDbContext db, UserManager<ApplicationUser> userManager, DateTime now)
    {
        var profiles = await db.PlayerProfiles.ToListAsync();
        var added = 0;

        // Starts at the current profile count, so with 5 profiles on record it creates players 6
        // through 20, each with the seeded email that carries that number.
        for (var i = profiles.Count; i < TargetCount; i++)
        {
            var email = $"seed.player{i + 1}@welmera.demo";
            // An account left from an earlier run is reused rather than created again; the check
            // below skips it if it already has a profile.
            var user = await userManager.FindByEmailAsync(email);
            if (user is null)
            {
                user = new ApplicationUser
                {
                    UserName = email,
                    Email = email,
                    FullName = PlayerNames[i % PlayerNames.Length],
                    Role = UserRole.Player.ToString(),
                    EmailConfirmed = true,
                };
                await userManager.CreateAsync(user, "Player@123");
            }

            if (profiles.Any(p => p.UserId == user.Id)) continue;

            var profile = new PlayerProfile
            {
                Id = Guid.NewGuid(),
                UserId = user.Id,
                Ranking = i + 1,
                Country = Countries[i % Countries.Length],
                Bio = $"لاعب محترف — تخصص في ملاعب {Surfaces[i % Surfaces.Length]}. شارك في بطولات إكليبس المحلية والدولية.",
                AvatarUrl = $"https://i.pravatar.cc/300?img={(i % 70) + 1}",
                DateOfBirth = now.AddYears(-(22 + i % 12)).Date,
                CreatedAt = now,
            };
            db.PlayerProfiles.Add(profile);
            profiles.Add(profile);
            added++;
        }

        if (added > 0) await db.SaveChangesAsync();
        return (added, profiles);
    }

    /// <summary>
    /// Tops tournaments up to TargetCount, all under the one organizer profile.
    /// </summary>
    private static async Task<int> SeedTournamentsAsync(AppDbContext db, Guid organizerId, DateTime now)
    {
        var existing = await db.Tournaments.CountAsync();
        if (existing >= TargetCount) return 0;

        var toAdd = TargetCount - existing;
        var statuses = new[] { TournamentStatus.Published, TournamentStatus.InProgress, TournamentStatus.Completed };

        for (var i = 0; i < toAdd; i++)
        {
            var n = existing + i;
            // Start dates are three days apart, beginning 14 days ago: i = 4 starts 2 days ago and
            // i = 5 starts tomorrow, so the set spans past, ongoing and upcoming events. Each one
            // lasts 7 days.
            var start = now.AddDays(-14 + i * 3);
            var end = start.AddDays(7);
            // Status rotates Published, InProgress, Completed by i and is not tied to whether the
            // dates are past or future.
            var status = statuses[i % statuses.Length];
            // The year suffix goes up by one every ten tournaments, via the integer division n /
            // 10.
            var name = TournamentNames[n % TournamentNames.Length] + $" {2026 + n / 10}";

            db.Tournaments.Add(new Tournament
            {
                Id = Guid.NewGuid(),
                Name = name,
                Description = BuildTournamentDescription(TournamentNames[n % TournamentNames.Length]),
                StartDate = start,
                EndDate = end,
                Location = Locations[n % Locations.Length],
                Status = status,
                OrganizerProfileId = organizerId,
                ImageUrl = ImageAt(n),
                VideoUrl = n % 5 == 0 ? "https://www.w3schools.com/html/mov_bbb.mp4" : null,
                TournamentType = n % 2 == 0 ? "بطولة فردي" : "دوري موسمي",
                Category = n % 3 == 0 ? "عام - مختلط" : "عام - رجال",
                MaxParticipants = 32,
                CurrentParticipants = 12 + (n % 18),
                RegistrationFee = 300 + n * 50,
                Currency = "EGP",
                Prizes = $"🥇 الأول: {5000 + n * 200} جنيه\n🥈 الثاني: {2500 + n * 100} جنيه\n🥉 الثالث: 1000 جنيه",
                FormatRules = "• نظام خروج المغلوب\n• أفضل من 3 مجموعات\n• تاي بريك عند 6-6",
                RegistrationInfo = "📱 للتسجيل: 01000000000 | admin@welmera.com",
                CreatedAt = start.AddDays(-30),
                UpdatedAt = now,
            });
        }

        await db.SaveChangesAsync();
        return toAdd;
    }

    /// <summary>Every tournament (new or existing) gets at least 20 matches.</summary>
    private static async Task<int> SeedMatchesAsync(
        AppDbContext db, List<PlayerProfile> players, DateTime now)
    {
        // Opponents must be two different players, and the loop that redraws the second player
        // needs at least two to choose from.
        if (players.Count < 2) return 0;

        var courts = await db.Courts.Where(c => c.IsActive).ToListAsync();
        if (courts.Count == 0) return 0;

        var tournaments = await db.Tournaments.ToListAsync();
        var added = 0;
        // The fixed seed makes the player pairings and winners repeat exactly on every run against
        // the same data.
        var rnd = new Random(42);
        var statuses = new[] { MatchStatus.Scheduled, MatchStatus.InProgress, MatchStatus.Completed };

        foreach (var tournament in tournaments)
        {
            // Counts stored matches per tournament, so a tournament that already has some only
            // receives enough to reach MatchesPerTournament.
            var matchCount = await db.Matches.CountAsync(m => m.TournamentId == tournament.Id);
            var need = MatchesPerTournament - matchCount;
            if (need <= 0) continue;

            for (var i = 0; i < need; i++)
            {
                var p1 = players[rnd.Next(players.Count)];
                var p2 = players[rnd.Next(players.Count)];
                while (p2.Id == p1.Id) p2 = players[rnd.Next(players.Count)];

                // Offsetting by matchCount continues the status and court rotation from where
                // earlier matches left off; round labels use i alone.
                var status = statuses[(i + matchCount) % statuses.Length];
                // Matches are spread over the start day from 10:00 to 21:00, since i % 12 adds 0
                // to 11 hours.
                var when = tournament.StartDate.AddHours(10 + i % 12);

                var match = new Match
                {
                    Id = Guid.NewGuid(),
                    TournamentId = tournament.Id,
                    CourtId = courts[(i + matchCount) % courts.Count].Id,
                    Round = Rounds[i % Rounds.Length],
                    ScheduledAt = when,
                    Status = status,
                    CreatedAt = now.AddDays(-i),
                };
                db.Matches.Add(match);

                // Side 1 and side 2 match the SetsWonSide1 and SetsWonSide2 fields of any result
                // below.
                db.MatchPlayers.AddRange(
                [
                    new MatchPlayer { Id = Guid.NewGuid(), MatchId = match.Id, PlayerProfileId = p1.Id, Seed = p1.Ranking, Side = 1 },
                    new MatchPlayer { Id = Guid.NewGuid(), MatchId = match.Id, PlayerProfileId = p2.Id, Seed = p2.Ranking, Side = 2 }
                ]);

                // Only completed matches get a result. A side-1 win is recorded 2-0 and a side-2
                // win 1-2, and completion is set two hours after the scheduled time.
                if (status == MatchStatus.Completed)
                {
                    var side1Won = rnd.Next(2) == 0;
                    db.MatchResults.Add(new MatchResult
                    {
                        Id = Guid.NewGuid(),
                        MatchId = match.Id,
                        WinnerPlayerProfileId = side1Won ? p1.Id : p2.Id,
                        Score = side1Won ? "6-4، 6-3" : "7-5، 4-6، 6-2",
                        SetsWonSide1 = side1Won ? 2 : 1,
                        SetsWonSide2 = side1Won ? 0 : 2,
                        CompletedAt = when.AddHours(2),
                    });
                }

                added++;
            }
        }

        // Matches, players and results are saved together in one call, after all tournaments have
        // been processed.
        if (added > 0) await db.SaveChangesAsync();
        return added;
    }

    /// <summary>
    /// Tops media up to MediaTargetCount; numbering and image choice continue from the existing
    /// count.
    /// </summary>
    private static async Task<int> SeedMediaAsync(AppDbContext db, string adminId, DateTime now)
    {
        var existing = await db.MediaAssets.CountAsync();
        if (existing >= MediaTargetCount) return 0;

        var toAdd = MediaTargetCount - existing;
        var names = new[]
        {
            "لقطة من النهائي", "تدريب الصباح", "جماهير البطولة", "إرسال قوي", "احتفال الفوز",
            "ملعب مركزي ليلاً", "تسليم الجوائز", "مباراة شباب", "لحظة حاسمة", "خلف الكواليس",
            "بطولة السيدات", "ملعب ترابي", "صورة جماعية", "تمرين الإرسال", "مقابلة صحفية",
            "كأس البطولة", "مشجعون متحمسون", "ملعب ترابي", "بداية المباراة", "هدف الموسم"
        };

        for (var i = 0; i < toAdd; i++)
        {
            var n = existing + i + 1;
            var baseName = names[(existing + i) % names.Length];
            db.MediaAssets.Add(new MediaAsset
            {
                Id = Guid.NewGuid(),
                FileName = $"{baseName} — {n}",
                Url = ImageAt(existing + i + 5),
                ContentType = "image/jpeg",
                UploadedByUserId = adminId,
                UploadedAt = now.AddDays(-(existing + i)),
                SizeBytes = 0,
            });
        }

        await db.SaveChangesAsync();
        return toAdd;
    }

    /// <summary>
    /// Runs only when no banners exist, and then always adds exactly TargetCount; banners are never
    /// topped up.
    /// </summary>
    private static async Task<int> SeedBannersAsync(AppDbContext db, DateTime now)
    {
        if (await db.AdBanners.CountAsync() > 0) return 0;

        var toAdd = TargetCount;
        // Banners cycle across the three placements, so each placement receives six or seven of
        // the 20.
        var placements = new[] { AdBannerPlacement.HomeLeaderboard, AdBannerPlacement.FestivalCelebration, AdBannerPlacement.HomeInline1 };
        for (var i = 0; i < toAdd; i++)
        {
            db.AdBanners.Add(new AdBanner
            {
                Id = Guid.NewGuid(),
                Name = $"بانر ترويجي {i + 1}",
                Placement = placements[i % placements.Length],
                ImageUrl = ImageAt(i + 10),
                LinkUrl = "https://tennis.example/tournaments",
                AltText = "ECLIPSE Tennis — انضم للبطولات",
                StartDate = now.AddDays(-30),
                EndDate = now.AddDays(90),
                SchedulePreset = AdSchedulePreset.Custom,
                IsActive = true,
                SortOrder = i,
                CreatedAt = now,
                UpdatedAt = now,
            });
        }

        await db.SaveChangesAsync();
        return toAdd;
    }

    /// <summary>
    /// Cycles through ten image URLs by index modulo the list length; every caller passes a
    /// non-negative index.
    /// </summary>
    private static string ImageAt(int index)
    {
        var imgs = new[]
        {
            "https://images.unsplash.com/photo-1554068865-24cecd4e34b8?w=1200&q=80",
            "https://images.unsplash.com/photo-1622279457486-62dcc4a431d6?w=1200&q=80",
            "https://images.unsplash.com/photo-1530915365347-e35b749a0381?w=1200&q=80",
            "https://images.unsplash.com/photo-1595435934249-4438c47ad8ae?w=1200&q=80",
            "https://images.unsplash.com/photo-1617083276185-272446a6adb2?w=1200&q=80",
            "https://images.unsplash.com/photo-1599586120429-48281b6f0ead?w=1200&q=80",
            "https://images.unsplash.com/photo-1542144587-1d4d58e4e553?w=1200&q=80",
            "https://images.unsplash.com/photo-1519864600265-abb238fdae0f?w=1200&q=80",
            "https://images.unsplash.com/photo-1571019613454-1cb2f99b2d8b?w=1200&q=80",
            "https://images.unsplash.com/photo-1502720705746-871871f34f0e?w=1200&q=80"
        };
        return imgs[index % imgs.Length];
    }

    /// <summary>
    /// The index is printed one-based in the body text, so titleIdx 0 appears as 1.
    /// </summary>
    private static string BuildNewsContent(string title, int idx) =>
        $@"<h2>{title}</h2>
<p>في إطار موسم 2026، تشهد منصة ECLIPSE Tennis تطوراً ملحوظاً في عدد المشاركين والجماهير. 
هذا الخبر رقم {idx + 1} ضمن تغطيتنا الإعلامية الشاملة لعالم التنس المحلي والدولي.</p>
<p>تضم البطولة فعاليات متنوعة تشمل مباريات تنافسية، ورش عمل للناشئين، وفعاليات ترفيهية للعائلات. 
يمكنكم متابعة النتائج المباشرة عبر قسم المباريات والتوقعات على المنصة.</p>
<ul>
<li>موعد البداية: قريباً على ملاعب إكليبس</li>
<li>التسجيل: متاح عبر الموقع أو الواتساب</li>
<li>البث: تحديثات لحظية لنتائج المباريات</li>
</ul>
<p>للمزيد من التفاصيل تابعوا قسم الأخبار والبطولات على tennis.example</p>";

    private static string BuildTournamentDescription(string name) =>
        $@"أهلاً بكم في {name} — أحد أبرز أحداث الموسم على منصة ECLIPSE Tennis.

تشمل البطولة:
• مباريات فردية بنظام خروج المغلوب
• جوائز مالية وكؤوس تذكارية
• تغطية إعلامية ونتائج مباشرة

رسوم التسجيل تختلف حسب الفئة. يرجى قراءة قواعد البطولة قبل التسجيل.";

    /// <summary>
    /// Replaces each non-word character with a hyphen and keeps at most the first 20 characters.
    /// Letters in any script count as word characters, so Arabic titles keep their letters; "a b"
    /// becomes "a-b".
    /// </summary>
    private static string SlugPart(string title)
    {
        var clean = Regex.Replace(title, @"[^\w]", "-");
        return clean.Length > 20 ? clean[..20] : clean;
    }
}
