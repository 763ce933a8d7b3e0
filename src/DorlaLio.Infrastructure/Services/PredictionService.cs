/*
 * Manages tournament winner predictions. Admins build per-category entry lists of single players
 * or teams, and guest players are created from typed names where needed. Users then submit one
 * prediction per tournament category, and finalization scores every prediction and stores a
 * results snapshot on the tournament. The open categories come from ResolvePredictionCategories,
 * which narrows the categories parsed from the tournament's Category text by an optional JSON
 * list; listing, entry browsing and prediction creation use it, while entry creation checks only
 * the parsed list. IsPredictionOpen and the query in GetOpenTournamentsAsync apply the same status
 * and close-time rule, and instance methods share one AppDbContext, which
 * CreateExternalPredictionAsync wraps in a transaction around its nested entry creation.
 */
using System.Text.RegularExpressions;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Predictions;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Mapping;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace DorlaLio.Infrastructure.Services;

public class PredictionService : IPredictionService
{
    /// <summary>
    /// Used for every query and save. The saves made by CreatePredictionEntryAsync and
    /// EnsureGuestPlayerAsync go through this same context, so inside CreateExternalPredictionAsync
    /// they run within its open transaction.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Used only in EnsureGuestPlayerAsync, to create guest accounts with a generated password.
    /// </summary>
    private readonly UserManager<ApplicationUser> _userManager;

    public PredictionService(
        AppDbContext db,
        UserManager<ApplicationUser> userManager)
    {
        _db = db;
        _userManager = userManager;
    }

    public async Task<ApiResponse<IEnumerable<PredictionTournamentDto>>> GetOpenTournamentsAsync(
        string userId,
        string? lang = null)
    {
        // The clock is read once, so every tournament in the query below is compared against the
        // same instant.
        var now = DateTime.UtcNow;
        var today = now.Date;

        // Same rule as IsPredictionOpen, written inline so the database evaluates it. Results come
        // back ordered by StartDate, so the soonest tournaments are listed first.
        var records = await _db.Tournaments
            .AsNoTracking()
            .Where(t =>
                (t.Status == TournamentStatus.Published || t.Status == TournamentStatus.InProgress)
                && (t.PredictionClosesAt != null 
                    ? t.PredictionClosesAt > now
                    : t.EndDate.Date >= today))
            .OrderBy(t => t.StartDate)
            .ToListAsync();

        // Stays empty for an anonymous caller, so every tournament then reports no predicted
        // categories.
        var predictedKeys = new HashSet<string>();

        if (!string.IsNullOrWhiteSpace(userId))
        {
            // Loads only the tournament and category pairs this user has already predicted. Rows
            // with an empty TournamentId are left out.
            var mine = await _db.Predictions
                .AsNoTracking()
                .Where(p => p.UserId == userId && p.TournamentId != Guid.Empty)
                .Select(p => new { p.TournamentId, p.Category })
                .ToListAsync();

            // Keys are built with PredictionKey and held in an ordinal case-insensitive set, so a
            // stored category 'men singles' still matches the resolved spelling 'Men Singles'.
            predictedKeys = mine
                .Select(p => PredictionKey(p.TournamentId, p.Category))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        var tournamentIds = records.Select(t => t.Id).ToList();

        // Counts distinct users per tournament, not prediction rows. A user who predicted two
        // categories of one tournament adds 1.
        var predictionCounts = await _db.Predictions
            .AsNoTracking()
            .Where(p => tournamentIds.Contains(p.TournamentId))
            .GroupBy(p => p.TournamentId)
            .Select(x => new { TournamentId = x.Key, Count = x.Select(p => p.UserId).Distinct().Count() })
            .ToListAsync();

        // Tournaments that have no predictions are absent from this map, and GetValueOrDefault
        // below gives them 0.
        var countMap = predictionCounts.ToDictionary(x => x.TournamentId, x => x.Count);

        // ResolvePredictionCategories is empty only when an explicit category list matches none of
        // the tournament's parsed categories. Such a tournament maps to null and is dropped by the
        // caller.
        PredictionTournamentDto? MapTournament(Tournament t)
        {
            var categories = ResolvePredictionCategories(t);
            if (categories.Count == 0)
                return null;

            // The names returned here use the resolved category spelling, not the spelling stored
            // on the prediction.
            var predictedForTournament = categories
                .Where(c => predictedKeys.Contains(PredictionKey(t.Id, c)))
                .ToList();

            // AlreadyPredicted is true only once every open category has a prediction: with 3
            // categories and 2 predicted it is false, while PredictedCategories lists those 2.
            // Each text field takes the base column or its En column, chosen by lang through
            // LocalizationHelper.
            return new PredictionTournamentDto
            {
                Id = t.Id,
                Name = LocalizationHelper.Pick(t.Name, t.NameEn, lang),
                Category = LocalizationHelper.Pick(t.Category, t.CategoryEn, lang),
                TournamentType = LocalizationHelper.Pick(t.TournamentType, t.TournamentTypeEn, lang),
                Location = LocalizationHelper.Pick(t.Location, t.LocationEn, lang),
                StartDate = t.StartDate,
                EndDate = t.EndDate,
                Status = t.Status.ToString(),
                Prizes = LocalizationHelper.Pick(t.Prizes, t.PrizesEn, lang),
                PredictionPrizes = LocalizationHelper.Pick(t.PredictionPrizes, t.PredictionPrizesEn, lang),
                PredictionClosesAt = t.PredictionClosesAt,
                ImageUrl = t.ImageUrl,
                Categories = categories,
                AlreadyPredicted = categories.Count > 0 && predictedForTournament.Count >= categories.Count,
                PredictedCategories = predictedForTournament,
                PredictionCount = countMap.GetValueOrDefault(t.Id),
                IsExternalPrediction = t.IsExternalPrediction
            };
        }

        // The mapping runs when the caller enumerates the returned sequence. Everything it reads
        // was already loaded above, so no further queries run at that point.
        var tournaments = records
            .Select(MapTournament)
            .Where(t => t != null)
            .Select(t => t!);

        return ApiResponse<IEnumerable<PredictionTournamentDto>>.Ok(tournaments);
    }

    /// <summary>
    /// Inherits every check of GetTournamentEntriesAsync, so a missing or closed tournament returns
    /// that method's failure message.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<PredictionPlayerDto>>> GetTournamentPlayersAsync(Guid tournamentId)
    {
        var result = await GetTournamentEntriesAsync(tournamentId);
        if (!result.Success)
            return ApiResponse<IEnumerable<PredictionPlayerDto>>.Fail(result.Message ?? "Failed.");

        // A player who appears in several entries is kept once, taking the first occurrence in
        // entry order. The list is then sorted by full name.
        var players = (result.Data ?? [])
            .SelectMany(e => e.Players)
            .GroupBy(p => p.PlayerProfileId)
            .Select(g => g.First())
            .Select(p => new PredictionPlayerDto
            {
                PlayerProfileId = p.PlayerProfileId,
                FullName = p.FullName,
                Country = p.Country,
                AvatarUrl = p.AvatarUrl
            })
            .OrderBy(p => p.FullName)
            .ToList();

        return ApiResponse<IEnumerable<PredictionPlayerDto>>.Ok(players);
    }

    /// <summary>
    /// Lists the entries users can choose from. It refuses tournaments whose predictions are closed
    /// and categories that are not open.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<PredictionEntryDto>>> GetTournamentEntriesAsync(
        Guid tournamentId,
        string? category = null)
    {
        var tournament = await _db.Tournaments
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == tournamentId);

        if (tournament is null)
            return ApiResponse<IEnumerable<PredictionEntryDto>>.Fail("Tournament not found.");

        if (!IsPredictionOpen(tournament))
            return ApiResponse<IEnumerable<PredictionEntryDto>>.Fail("التوقعات اتقفلت على البطولة دي.");

        // A supplied category must match one of the resolved open categories, ignoring case and
        // surrounding spaces.
        var allowed = ResolvePredictionCategories(tournament);
        if (!string.IsNullOrWhiteSpace(category)
            && !allowed.Any(c => string.Equals(c, category.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return ApiResponse<IEnumerable<PredictionEntryDto>>.Fail("Selected category is not open for predictions.");
        }

        var query = _db.TournamentPredictionEntries
            .AsNoTracking()
            .Include(e => e.Players)
            .Where(e => e.TournamentId == tournamentId);

        // With a category, only that category's entries are read. Without one, entries of every
        // open category are read, so entries in categories excluded by the explicit list stay
        // hidden.
        if (!string.IsNullOrWhiteSpace(category))
        {
            var cat = category.Trim();
            query = query.Where(e => e.Category == cat);
        }
        else
        {
            query = query.Where(e => allowed.Contains(e.Category));
        }

        // Entries are ordered by the admin-assigned SortOrder, with team name as the tiebreak.
        var entries = await query
            .OrderBy(e => e.SortOrder)
            .ThenBy(e => e.TeamName)
            .ToListAsync();

        // This second, in-memory filter uses an ordinal case-insensitive comparison. It can only
        // drop entries that the database query returned; it cannot add entries that query
        // excluded.
        if (!string.IsNullOrWhiteSpace(category))
        {
            var cat = category.Trim();
            entries = entries
                .Where(e => string.Equals(e.Category, cat, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Each player is collected once, so names, countries and avatars load in a single query.
        var playerIds = entries
            .SelectMany(e => e.Players)
            .Select(p => p.PlayerProfileId)
            .Distinct()
            .ToList();

        var playerInfo = await LoadPlayerInfoAsync(playerIds);

        return ApiResponse<IEnumerable<PredictionEntryDto>>.Ok(
            entries.Select(e => MapEntry(e, playerInfo)).ToList());
    }

    /// <summary>
    /// Admin view with no open check and no category filter. It lists entries of every category,
    /// including categories closed to predictions, ordered by category, then SortOrder, then team
    /// name.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<PredictionEntryDto>>> GetTournamentEntriesForAdminAsync(
        Guid tournamentId)
    {
        // Only existence is checked; the tournament row itself is not loaded.
        var exists = await _db.Tournaments.AnyAsync(t => t.Id == tournamentId);
        if (!exists)
            return ApiResponse<IEnumerable<PredictionEntryDto>>.Fail("Tournament not found.");

        var entries = await _db.TournamentPredictionEntries
            .AsNoTracking()
            .Include(e => e.Players)
            .Where(e => e.TournamentId == tournamentId)
            .OrderBy(e => e.Category)
            .ThenBy(e => e.SortOrder)
            .ThenBy(e => e.TeamName)
            .ToListAsync();

        var playerIds = entries
            .SelectMany(e => e.Players)
            .Select(p => p.PlayerProfileId)
            .Distinct()
            .ToList();

        var playerInfo = await LoadPlayerInfoAsync(playerIds);

        return ApiResponse<IEnumerable<PredictionEntryDto>>.Ok(
            entries.Select(e => MapEntry(e, playerInfo)));
    }

    /// <summary>
    /// Lists every user prediction for one tournament, with the user's name and their pick, ordered
    /// by category and then by creation time.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<AdminTournamentPredictionDto>>> GetTournamentPredictionsForAdminAsync(
        Guid tournamentId)
    {
        var exists = await _db.Tournaments.AnyAsync(t => t.Id == tournamentId);
        if (!exists)
            return ApiResponse<IEnumerable<AdminTournamentPredictionDto>>.Fail("Tournament not found.");

        var predictions = await _db.Predictions
            .AsNoTracking()
            .Include(p => p.PredictedEntry)
            .Where(p => p.TournamentId == tournamentId)
            .OrderBy(p => p.Category)
            .ThenBy(p => p.CreatedAt)
            .ToListAsync();

        // Returns early so the user and player lookups never run with empty id lists.
        if (predictions.Count == 0)
            return ApiResponse<IEnumerable<AdminTournamentPredictionDto>>.Ok(
                Array.Empty<AdminTournamentPredictionDto>());

        // User names come from the Users table. A user id with no matching row falls back to the
        // raw id below.
        var userIds = predictions.Select(p => p.UserId).Distinct().ToList();
        var userNames = await _db.Users
            .AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName);

        var playerIds = predictions
            .Select(p => p.PredictedWinnerPlayerProfileId)
            .Distinct()
            .ToList();

        // Player names are resolved through each profile's linked user account.
        var playerNames = await BuildPlayerNameMapAsync(playerIds);

        // PredictedLabel prefers the entry's team name, then the predicted player's name, then a
        // dash. IsCorrect stays null until FinalizeInternalAsync sets PointsEarned; after that, 10
        // points gives true and 0 gives false.
        return ApiResponse<IEnumerable<AdminTournamentPredictionDto>>.Ok(
            predictions.Select(p => new AdminTournamentPredictionDto
            {
                Id = p.Id,
                UserId = p.UserId,
                UserFullName = userNames.GetValueOrDefault(p.UserId) ?? p.UserId,
                Category = p.Category,
                PredictedEntryId = p.PredictedEntryId,
                PredictedLabel = !string.IsNullOrWhiteSpace(p.PredictedEntry?.TeamName)
                    ? p.PredictedEntry.TeamName!
                    : playerNames.GetValueOrDefault(p.PredictedWinnerPlayerProfileId) ?? "—",
                PredictedWinnerPlayerProfileId = p.PredictedWinnerPlayerProfileId,
                CreatedAt = p.CreatedAt,
                IsCorrect = p.PointsEarned != null ? p.PointsEarned > 0 : null,
                PointsEarned = p.PointsEarned
            }).ToList());
    }

    /// <summary>
    /// Adds one selectable entry, either a single player or a team, to a tournament category. Guest
    /// names are turned into guest player profiles first.
    /// </summary>
    public async Task<ApiResponse<PredictionEntryDto>> CreatePredictionEntryAsync(
        Guid tournamentId,
        CreatePredictionEntryRequest request)
    {
        var tournament = await _db.Tournaments
            .FirstOrDefaultAsync(t => t.Id == tournamentId);

        if (tournament is null)
            return ApiResponse<PredictionEntryDto>.Fail("Tournament not found.");

        var category = (request.Category ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(category))
            return ApiResponse<PredictionEntryDto>.Fail("Category is required.");

        // The category is checked against every parsed tournament category, not the resolved open
        // list. Admins can therefore prepare entries for a category whose predictions are not open
        // yet.
        var allCats = ParseCategories(tournament);
        if (!allCats.Any(c => string.Equals(c, category, StringComparison.OrdinalIgnoreCase)))
            return ApiResponse<PredictionEntryDto>.Fail("Category is not part of this tournament.");

        // Empty ids and duplicates are dropped. The order of this list becomes the players'
        // SortOrder inside the entry.
        var playerIds = (request.PlayerProfileIds ?? [])
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();

        // Guest names are trimmed and de-duplicated ignoring case, so 'A' and 'a ' resolve to one
        // guest.
        var guestNames = (request.GuestPlayerNames ?? [])
            .Select(n => n.Trim())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Guests are looked up or created one at a time, and each is saved immediately. The first
        // failure stops the loop and returns its message.
        foreach (var guestName in guestNames)
        {
            var (guestId, error) = await EnsureGuestPlayerAsync(guestName);
            if (guestId == Guid.Empty)
                return ApiResponse<PredictionEntryDto>.Fail(error ?? $"تعذر إنشاء اللاعب: {guestName}");

            // A guest whose profile id was also passed in PlayerProfileIds is not added twice.
            if (!playerIds.Contains(guestId))
                playerIds.Add(guestId);
        }

        if (playerIds.Count == 0)
            return ApiResponse<PredictionEntryDto>.Fail("At least one player is required.");

        // Because playerIds is distinct, the count of matching profiles equals its length only
        // when every id exists. For example, 3 ids with 2 matching profiles fails.
        var existingCount = await _db.PlayerProfiles
            .CountAsync(p => playerIds.Contains(p.Id));

        if (existingCount != playerIds.Count)
            return ApiResponse<PredictionEntryDto>.Fail("One or more players not found.");

        // The tournament's own spelling of the category is stored, so entries match the output of
        // ResolvePredictionCategories exactly.
        var matchedCategory = allCats.First(c => string.Equals(c, category, StringComparison.OrdinalIgnoreCase));
        // The nullable cast makes MaxAsync return null instead of throwing on an empty set. The
        // first entry in a category therefore gets SortOrder 1.
        var maxOrder = await _db.TournamentPredictionEntries
            .Where(e => e.TournamentId == tournamentId && e.Category == matchedCategory)
            .MaxAsync(e => (int?)e.SortOrder) ?? 0;

        var names = await BuildPlayerNameMapAsync(playerIds);
        var teamName = (request.TeamName ?? string.Empty).Trim();
        // Without a team name, the label joins the player names with ' / '. A player with no
        // resolved name contributes the first 8 hex characters of their id, so players named A and
        // B give 'A / B'.
        if (string.IsNullOrWhiteSpace(teamName))
        {
            teamName = string.Join(" / ", playerIds.Select(id =>
                names.GetValueOrDefault(id) ?? id.ToString("N")[..8]));
        }

        // Players keep the order of playerIds as SortOrder 0, 1 and so on. CreatePredictionAsync
        // and finalization treat the lowest SortOrder as the entry's representative player.
        var entry = new TournamentPredictionEntry
        {
            Id = Guid.NewGuid(),
            TournamentId = tournamentId,
            Category = matchedCategory,
            TeamName = teamName,
            SortOrder = maxOrder + 1,
            CreatedAt = DateTime.UtcNow,
            Players = playerIds
                .Select((id, i) => new TournamentPredictionEntryPlayer
                {
                    Id = Guid.NewGuid(),
                    PlayerProfileId = id,
                    SortOrder = i
                })
                .ToList()
        };

        // The entry and its players are inserted in one SaveChanges call. When called from
        // CreateExternalPredictionAsync, this save joins the open transaction.
        _db.TournamentPredictionEntries.Add(entry);
        await _db.SaveChangesAsync();

        // Player details are reloaded to fill the response DTO.
        var playerInfo = await LoadPlayerInfoAsync(playerIds);
        return ApiResponse<PredictionEntryDto>.Ok(MapEntry(entry, playerInfo), "Entry created.");
    }

    /// <summary>
    /// Creates a published tournament that exists only for predictions. It then adds one entry per
    /// player line in each chosen category.
    /// </summary>
    public async Task<ApiResponse<ExternalPredictionCreatedDto>> CreateExternalPredictionAsync(
        CreateExternalPredictionRequest request,
        string userId)
    {
        var name = (request.Name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
            return ApiResponse<ExternalPredictionCreatedDto>.Fail("اسم البطولة مطلوب.");

        // Categories are trimmed, blanks are dropped and duplicates are removed ignoring case.
        var categories = (request.Categories ?? [])
            .Select(c => (c ?? string.Empty).Trim())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (categories.Count == 0)
        {
            // دعم الصيغة العتيقة: category واحدة مفردة.
            var single = (request.Category ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(single)) categories.Add(single);
        }
        if (categories.Count == 0)
            return ApiResponse<ExternalPredictionCreatedDto>.Fail("اختَر فئة واحدة على الأقل.");
        // Separator characters are refused because the categories are later joined with ' + ' into
        // Category, and ParseCategories splits on these same characters. A category containing '/'
        // would come back as two.
        if (categories.Any(c => c.IndexOfAny(['+', ',', '،', '|', '/']) >= 0))
            return ApiResponse<ExternalPredictionCreatedDto>.Fail("كل فئة تُكتب لوحدها — مثال: فردي رجال.");

        // حماية من تركيبة غير منطقية: لا يجوز خليط فردي + زوجي معاً.
        var doublesFlags = categories.Select(IsDoublesCategory).Distinct().ToList();
        // IsDoublesCategory gives one flag per category. Two distinct flags mean singles and
        // doubles were mixed, so all categories of one external tournament must share a single
        // entry format.
        if (doublesFlags.Count > 1)
            return ApiResponse<ExternalPredictionCreatedDto>.Fail(
                "اختَر إما فردي فقط أو زوجي فقط في نفس البطولة الخارجية (مش الاتنين مع بعض).");

        // التحقق من التواريخ — البطولة لازم تخلص في المستقبل (حتى تلحق الناس تتوقع)
        var start = request.StartDate;
        // A missing end date makes this a one-day tournament.
        var end = request.EndDate ?? start;
        // Only the dates are compared, so a start and end on the same day pass.
        if (end.Date < start.Date)
            return ApiResponse<ExternalPredictionCreatedDto>.Fail("تاريخ النهاية لازم يكون بعد تاريخ البداية.");
        if (end.Date < DateTime.UtcNow.Date)
            return ApiResponse<ExternalPredictionCreatedDto>.Fail("البطولة خلصت — غيّر تاريخ النهاية عشان الناس تقدر تتوقع.");

        // A close time, when given, must be strictly later than the current UTC time.
        if (request.PredictionClosesAt.HasValue
            && request.PredictionClosesAt.Value <= DateTime.UtcNow)
            return ApiResponse<ExternalPredictionCreatedDto>.Fail(
                "موعد إغلاق التوقعات لازم يكون في المستقبل.");

        // Each submitted string may hold several lines. They are split on CR or LF, trimmed and
        // de-duplicated ignoring case, so ['A\nB', 'b'] gives ['A', 'B'].
        var entries = (request.PlayerNames ?? [])
            .SelectMany(line => (line ?? string.Empty).Split(
                new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Between 2 and 128 distinct lines are accepted.
        if (entries.Count < 2)
            return ApiResponse<ExternalPredictionCreatedDto>.Fail("اكتب اسمين على الأقل، كل لاعب في سطر.");
        if (entries.Count > 128)
            return ApiResponse<ExternalPredictionCreatedDto>.Fail("الحد الأقصى 128 لاعب.");

        // إذا فردي نخزن كل سطر كدخول فردي، لو زوجي نخزنه كفريق يحوي اسمي اللاعبين.
        var isDoublesPool = doublesFlags[0];
        // doublesFlags holds exactly one value at this point, so it decides the format for every
        // line. Each prepared item pairs an entry's team name with the guest names to create or
        // reuse.
        var entriesPrepared = new List<(string teamName, List<string> guestNames)>();
        foreach (var line in entries)
        {
            if (!isDoublesPool)
            {
                entriesPrepared.Add((line, new List<string> { line }));
            }
            else
            {
                // A doubles line must split into exactly two distinct names. 'A & B' gives team 'A
                // / B' with guests A and B, while 'A / A' or 'A / B / C' is rejected and the
                // offending line is quoted.
                var pair = SplitDoublesPair(line);
                if (pair.Count != 2)
                    return ApiResponse<ExternalPredictionCreatedDto>.Fail(
                        $"الزوجي محتاج لاعبين في كل سطر بالشكل: لاعب 1 / لاعب 2 — السطر: {line}");
                entriesPrepared.Add((string.Join(" / ", pair), pair));
            }
        }

        // Stored as Category so that ParseCategories rebuilds the same list. Categories X and Y
        // become 'X + Y'.
        var categoryJoined = string.Join(" + ", categories);
        // The caller's organizer profile is reused, or created and saved. A new profile is saved
        // before the transaction below begins, so a later rollback does not remove it.
        var organizer = await _db.OrganizerProfiles.FirstOrDefaultAsync(o => o.UserId == userId);
        var now = DateTime.UtcNow;
        if (organizer is null)
        {
            var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId);
            // CompanyName falls back to a fixed name when the user has no full name.
            organizer = new OrganizerProfile
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                CompanyName = string.IsNullOrWhiteSpace(user?.FullName) ? "Welmera" : user.FullName,
                CreatedAt = now
            };
            _db.OrganizerProfiles.Add(organizer);
            await _db.SaveChangesAsync();
        }

        // A missing location becomes '—', and a missing description gets a fixed text.
        var location = string.IsNullOrWhiteSpace(request.Location) ? "—" : request.Location.Trim();
        var description = string.IsNullOrWhiteSpace(request.Description)
            ? "بطولة خارجية للتوقع فقط — ليست من تنظيم المنصة."
            : request.Description.Trim();

        // Both language columns get the same text, since only one is supplied. MaxParticipants and
        // CurrentParticipants equal the number of player lines, not lines multiplied by
        // categories.
        var tournament = new Tournament
        {
            Id = Guid.NewGuid(),
            Name = name,
            NameEn = name,
            Description = description,
            DescriptionEn = description,
            StartDate = start,
            EndDate = end,
            Location = location,
            LocationEn = location,
            Status = TournamentStatus.Published,
            OrganizerProfileId = organizer.Id,
            TournamentType = "توقع خارجي",
            TournamentTypeEn = "External prediction",
            Category = categoryJoined,
            CategoryEn = categoryJoined,
            MaxParticipants = entriesPrepared.Count,
            // زيادة # المشاركين بعدد الـ entries (تظهر الرقم في قائمة البطولات بشكل منطقي).
            CurrentParticipants = entriesPrepared.Count,
            Currency = "EGP",
            // جوائز التوقعات — حقل منفصل تماماً عن prizes حتى ما يتخلّطش مع جوائز
            // البطولة الأصلية.
            PredictionPrizes = (request.PredictionPrizes ?? string.Empty).Trim(),
            PredictionPrizesEn = (request.PredictionPrizes ?? string.Empty).Trim(),
            PredictionClosesAt = request.PredictionClosesAt,
            // PredictionCategoriesJson هو مصدر الفئات المسموحة — ResolvePredictionCategories
            // بيقراه، فالعرض والـvalidation بيلتزموا تلقائياً بكده.
            PredictionCategoriesJson = PredictionCategoriesHelper.Serialize(categories),
            IsExternalPrediction = true,
            CreatedAt = now,
            UpdatedAt = now
        };

        // Transaction: لو فشلت أي إضافة في الـentries، نتراجع عن إنشاء البطولة أصلاً
        // حتى ما تتبقّاش بطولة فاضية في الـdatabase.
        var tx = await _db.Database.BeginTransactionAsync();
        // Every SaveChanges inside this try block runs in the transaction, including those made
        // through _db by CreatePredictionEntryAsync and EnsureGuestPlayerAsync.
        try
        {
            _db.Tournaments.Add(tournament);
            // The tournament is saved first so its id exists before entries reference it through
            // TournamentId.
            await _db.SaveChangesAsync();

            // Entries are created for each category in turn from the same prepared lines, so 2
            // categories and 8 lines give 16 entries. Each guest name is looked up again for every
            // category before any creation.
            foreach (var category in categories)
            {
                foreach (var (teamName, guests) in entriesPrepared)
                {
                    // CreatePredictionEntryAsync re-validates the category against ParseCategories
                    // of the new tournament, and the joined Category string satisfies that check.
                    var created = await CreatePredictionEntryAsync(tournament.Id, new CreatePredictionEntryRequest
                    {
                        Category = category,
                        TeamName = teamName,
                        GuestPlayerNames = guests
                    });
                    if (!created.Success)
                    {
                        // The rollback undoes the tournament and any entries already saved in this
                        // transaction.
                        await tx.RollbackAsync();
                        return ApiResponse<ExternalPredictionCreatedDto>.Fail(
                            created.Message ?? "تعذر إضافة اللاعبين.");
                    }
                }
            }

            await tx.CommitAsync();

            return ApiResponse<ExternalPredictionCreatedDto>.Ok(new ExternalPredictionCreatedDto
            {
                Id = tournament.Id,
                Name = tournament.Name,
                Description = tournament.Description,
                Location = tournament.Location,
                StartDate = tournament.StartDate,
                EndDate = tournament.EndDate,
                Category = categoryJoined,
                TournamentType = tournament.TournamentType,
                PredictionPrizes = tournament.PredictionPrizes,
                PredictionClosesAt = tournament.PredictionClosesAt,
                Status = tournament.Status.ToString(),
                PlayersAdded = entriesPrepared.Count,
                IsExternalPrediction = true
            }, "External prediction created.");
        }
        finally
        {
            // Disposal runs on every path. If an exception escapes before the commit, disposing
            // the uncommitted transaction rolls it back.
            await tx.DisposeAsync();
        }
    }

    /// <summary>Predictions are open only while the tournament is open or in progress
    /// and before its prediction close date (or its end date when none is set).</summary>
    private static bool IsPredictionOpen(Tournament tournament)
    {
        if (tournament.Status is not TournamentStatus.Published
            and not TournamentStatus.InProgress)
            return false;

        var now = DateTime.UtcNow;
        if (tournament.PredictionClosesAt.HasValue)
            return tournament.PredictionClosesAt.Value > now;

        // The date-only comparison keeps predictions open for the whole end day in UTC. A
        // tournament whose EndDate is 09:00 on day 10 still accepts predictions at 23:00 that day.
        return tournament.EndDate.Date >= now.Date;
    }

    /// <summary>يحدّد لو فئة معيّنة تخص الزوجي (أو خليط). مستخدم لإمكان رفض
    /// الخليط ولتحديد صيغة التفكيك عند إنشاء TournamentPredictionEntry.</summary>
    private static bool IsDoublesCategory(string category) =>
        CompetitionCategories.IsDoubles(category);

    /// <summary>يفصل سطر مثل "لاعب 1 / لاعب 2" أو "لاعب 1+لاعب 2" أو
    /// "لاعب 1 & لاعب 2" أو "لاعب 1 و لاعب 2" إلى قائمة اسمين منظّفين.</summary>
    private static List<string> SplitDoublesPair(string line)
    {
        // Splits on '/', '+' or '&' with any surrounding spaces, and on the conjunction only when
        // spaces surround it, so a name containing that letter is not split. The parts are then
        // trimmed, blanks dropped and duplicates removed ignoring case.
        return Regex.Split(line, @"\s*(?:/|\+|&)\s*|\s+و\s+")
            .Select(p => p.Trim())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// يعثر على لاعب ضيف موجود بنفس الاسم، أو ينشئ له حساب ضيف (ApplicationUser + PlayerProfile).
    /// يعيد (id, error) — نجاح: (id, null)؛ فشل: (Guid.Empty, errorMessage).
    /// </summary>
    private async Task<(Guid Id, string? Error)> EnsureGuestPlayerAsync(string fullName)
    {
        // The name is trimmed before the lookup, so matching works on the trimmed full name.
        var name = fullName.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return (Guid.Empty, "اسم اللاعب مطلوب.");

        // 1) بحث عن لاعب ضيف موجود بنفس الاسم
        var existing = await (
            from pp in _db.PlayerProfiles
            join u in _db.Users on pp.UserId equals u.Id
            where u.Email != null
                  && u.Email!.EndsWith("@guest.welmera.local")
                  && u.FullName == name
            select pp.Id
        ).FirstOrDefaultAsync();

        // FirstOrDefaultAsync over a Guid projection yields Guid.Empty when nothing matches, which
        // is why that value means not found here. Only users whose email ends with the guest
        // suffix are considered.
        if (existing != Guid.Empty)
            return (existing, null);

        // 2) إنشاء حساب ضيف جديد
        var guestEmail = $"guest.{Guid.NewGuid():N}@guest.welmera.local";
        // A fresh Guid in the email and user name keeps each guest account distinct, even when
        // names repeat. The account is created inactive, with its email marked confirmed.
        var user = new ApplicationUser
        {
            UserName = guestEmail,
            Email = guestEmail,
            FullName = name,
            Role = UserRole.Player.ToString(),
            IsActive = false,
            PendingApproval = false,
            EmailConfirmed = true,
            CreatedAt = DateTime.UtcNow
        };

        // The password is random for each guest. The fixed suffix adds uppercase, lowercase, digit
        // and symbol characters so it meets Identity's default character rules.
        var password = $"Guest@{Guid.NewGuid():N}aA1!";
        var created = await _userManager.CreateAsync(user, password);
        // Identity's error descriptions are joined into the returned message, and no profile is
        // created in that case.
        if (!created.Succeeded)
        {
            var errs = string.Join(" ", created.Errors.Select(e => e.Description));
            return (Guid.Empty, $"تعذر إنشاء اللاعب «{name}»: {errs}");
        }

        // Guests get fixed values for Ranking (9999) and Country ('—'). The name goes into both
        // language fields.
        var profile = new PlayerProfile
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            Ranking = 9999,
            Country = "—",
            FullNameAr = name,
            FullNameEn = name,
            CreatedAt = DateTime.UtcNow
        };
        _db.PlayerProfiles.Add(profile);
        await _db.SaveChangesAsync();

        return (profile.Id, null);
    }

    /// <summary>
    /// An entry referenced by any prediction cannot be deleted, so existing predictions keep a
    /// valid PredictedEntryId.
    /// </summary>
    public async Task<ApiResponse<object>> DeletePredictionEntryAsync(Guid entryId)
    {
        // The players are loaded with the entry so the context tracks them when the entry is
        // removed.
        var entry = await _db.TournamentPredictionEntries
            .Include(e => e.Players)
            .FirstOrDefaultAsync(e => e.Id == entryId);

        if (entry is null)
            return ApiResponse<object>.Fail("Entry not found.");

        var usedInPredictions = await _db.Predictions
            .AnyAsync(p => p.PredictedEntryId == entryId);

        if (usedInPredictions)
            return ApiResponse<object>.Fail("Cannot delete an entry that already has predictions.");

        _db.TournamentPredictionEntries.Remove(entry);
        await _db.SaveChangesAsync();
        return ApiResponse<object>.Ok(new { }, "Entry deleted.");
    }

    /// <summary>
    /// Records one user's pick for one tournament category. The pick is either a whole entry or a
    /// single player listed in that category.
    /// </summary>
    public async Task<ApiResponse<PredictionDto>> CreatePredictionAsync(
        CreatePredictionRequest request,
        string userId)
    {
        var tournament = await _db.Tournaments
            .FirstOrDefaultAsync(t => t.Id == request.TournamentId);

        if (tournament is null)
            return ApiResponse<PredictionDto>.Fail("Tournament not found.");

        if (!IsPredictionOpen(tournament))
            return ApiResponse<PredictionDto>.Fail("التوقعات اتقفلت على البطولة دي.");

        var category = (request.Category ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(category))
            return ApiResponse<PredictionDto>.Fail("Category is required.");

        var categories = ResolvePredictionCategories(tournament);
        if (!categories.Any(c => string.Equals(c, category, StringComparison.OrdinalIgnoreCase)))
            return ApiResponse<PredictionDto>.Fail("Selected category is not open for predictions.");

        // The tournament's spelling of the category is stored, so the duplicate check and later
        // grouping see a single form.
        var matchedCategory = categories.First(c =>
            string.Equals(c, category, StringComparison.OrdinalIgnoreCase));

        Guid winnerPlayerId;
        Guid? entryId = request.PredictedEntryId;

        // An entry id takes precedence. An empty Guid counts as not supplied and falls through to
        // the player path.
        if (request.PredictedEntryId is { } selectedEntryId && selectedEntryId != Guid.Empty)
        {
            // The entry must belong to this tournament; its category is checked separately below,
            // ignoring case.
            var entry = await _db.TournamentPredictionEntries
                .Include(e => e.Players)
                .FirstOrDefaultAsync(e => e.Id == selectedEntryId && e.TournamentId == request.TournamentId);

            if (entry is null)
                return ApiResponse<PredictionDto>.Fail("Selected team/entry not found.");

            if (!string.Equals(entry.Category, matchedCategory, StringComparison.OrdinalIgnoreCase))
                return ApiResponse<PredictionDto>.Fail("Selected team does not belong to this category.");

            // The lowest-SortOrder player represents the entry in PredictedWinnerPlayerProfileId,
            // which player-based finalization compares against.
            var firstPlayer = entry.Players.OrderBy(p => p.SortOrder).FirstOrDefault();
            if (firstPlayer is null)
                return ApiResponse<PredictionDto>.Fail("Selected team has no players.");

            winnerPlayerId = firstPlayer.PlayerProfileId;
        }
        else if (request.PredictedWinnerPlayerProfileId is { } playerId && playerId != Guid.Empty)
        {
            // The player must appear in some entry of this tournament and category. The entry id
            // is then cleared, making this a player-only prediction.
            var playerInEntry = await _db.TournamentPredictionEntryPlayers
                .AnyAsync(p =>
                    p.PlayerProfileId == request.PredictedWinnerPlayerProfileId.Value &&
                    p.Entry.TournamentId == request.TournamentId &&
                    p.Entry.Category == matchedCategory);

            if (!playerInEntry)
                return ApiResponse<PredictionDto>.Fail("Player is not registered for this tournament category.");

            winnerPlayerId = request.PredictedWinnerPlayerProfileId.Value;
            entryId = null;
        }
        else
        {
            return ApiResponse<PredictionDto>.Fail("Select a team or player.");
        }

        // Allows one prediction per user, tournament and category, compared against the canonical
        // category spelling written below.
        var alreadyPredicted = await _db.Predictions.AnyAsync(p =>
            p.UserId == userId &&
            p.TournamentId == request.TournamentId &&
            p.Category == matchedCategory);

        if (alreadyPredicted)
            return ApiResponse<PredictionDto>.Fail("You already predicted this tournament category.");

        var entity = new Prediction
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            MatchId = null,
            TournamentId = request.TournamentId,
            Category = matchedCategory,
            PredictedWinnerPlayerProfileId = winnerPlayerId,
            PredictedEntryId = entryId,
            CreatedAt = DateTime.UtcNow
        };

        _db.Predictions.Add(entity);
        await _db.SaveChangesAsync();

        // Navigation properties are loaded after saving so ToDto can read the tournament, the
        // player and the entry. The entry is loaded only when one was chosen.
        await _db.Entry(entity).Reference(p => p.Tournament).LoadAsync();
        await _db.Entry(entity).Reference(p => p.PredictedWinnerPlayerProfile).LoadAsync();
        if (entryId != null)
            await _db.Entry(entity).Reference(p => p.PredictedEntry).LoadAsync();

        // The label is the team name for an entry prediction and null for a player prediction; the
        // player's name is passed separately.
        var names = await BuildPlayerNameMapAsync([entity.PredictedWinnerPlayerProfileId]);
        var predictedLabel = entity.PredictedEntry?.TeamName;

        return ApiResponse<PredictionDto>.Ok(
            entity.ToDto(names.GetValueOrDefault(entity.PredictedWinnerPlayerProfileId), predictedLabel),
            "Prediction created.");
    }

    /// <summary>
    /// Returns all of a user's predictions, newest first, with one batched name lookup covering
    /// every predicted player.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<PredictionDto>>> GetUserPredictionsAsync(string userId)
    {
        var predictions = await _db.Predictions
            .Include(p => p.Tournament)
            .Include(p => p.Match)
            .Include(p => p.PredictedWinnerPlayerProfile)
            .Include(p => p.PredictedEntry)
            .Where(p => p.UserId == userId)
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync();

        var names = await BuildPlayerNameMapAsync(
            predictions.Select(p => p.PredictedWinnerPlayerProfileId).ToList());

        return ApiResponse<IEnumerable<PredictionDto>>.Ok(
            predictions.Select(p => p.ToDto(
                names.GetValueOrDefault(p.PredictedWinnerPlayerProfileId),
                p.PredictedEntry?.TeamName)));
    }

    public async Task<ApiResponse<PredictionDto>> GetPredictionByIdAsync(Guid id, string userId)
    {
        var prediction = await _db.Predictions
            .Include(p => p.Tournament)
            .Include(p => p.Match)
            .Include(p => p.PredictedWinnerPlayerProfile)
            .Include(p => p.PredictedEntry)
            .FirstOrDefaultAsync(p => p.Id == id);

        if (prediction is null)
            return ApiResponse<PredictionDto>.Fail("Prediction not found.");

        // Ownership is checked after loading, so any caller other than the owner gets a failure
        // response.
        if (prediction.UserId != userId)
            return ApiResponse<PredictionDto>.Fail("Access denied.");

        var names = await BuildPlayerNameMapAsync([prediction.PredictedWinnerPlayerProfileId]);
        return ApiResponse<PredictionDto>.Ok(
            prediction.ToDto(
                names.GetValueOrDefault(prediction.PredictedWinnerPlayerProfileId),
                prediction.PredictedEntry?.TeamName));
    }

    /// <summary>
    /// Scores by player only. Every prediction whose PredictedWinnerPlayerProfileId equals the
    /// champion gets 10 points, including entry predictions whose representative player is that
    /// champion.
    /// </summary>
    public async Task AwardTournamentChampionPointsAsync(Guid tournamentId, Guid championPlayerProfileId)
    {
        await FinalizeInternalAsync(tournamentId, championPlayerProfileId, null, saveEvenIfEmpty: true);
    }

    /// <summary>
    /// Admin finalization, where a champion entry id takes priority over a champion player id.
    /// </summary>
    public async Task<ApiResponse<TournamentPredictionResultsDto>> FinalizeTournamentPredictionsAsync(
        Guid tournamentId,
        Guid? championPlayerProfileId,
        Guid? championEntryId)
    {
        var exists = await _db.Tournaments.AnyAsync(t => t.Id == tournamentId);
        if (!exists)
            return ApiResponse<TournamentPredictionResultsDto>.Fail("Tournament not found.");

        if (championEntryId.HasValue && championEntryId.Value != Guid.Empty)
        {
            var entry = await _db.TournamentPredictionEntries
                .Include(e => e.Players)
                .FirstOrDefaultAsync(e =>
                    e.Id == championEntryId.Value && e.TournamentId == tournamentId);

            if (entry is null)
                return ApiResponse<TournamentPredictionResultsDto>.Fail("Champion team/entry not found.");

            // The entry's lowest-SortOrder player becomes the stored champion. If the entry has no
            // players, the supplied player id is used instead, and with neither the call fails;
            // scoring then compares entry ids, not players.
            var firstPlayer = entry.Players.OrderBy(p => p.SortOrder).FirstOrDefault();
            var representativeId = firstPlayer?.PlayerProfileId ?? championPlayerProfileId;
            if (representativeId == null || representativeId == Guid.Empty)
                return ApiResponse<TournamentPredictionResultsDto>.Fail("Champion entry has no players.");

            var result = await FinalizeInternalAsync(
                tournamentId, representativeId.Value, championEntryId, saveEvenIfEmpty: true);
            return ApiResponse<TournamentPredictionResultsDto>.Ok(result, "Prediction winners recorded.");
        }

        // Without an entry, a champion player is required and must exist as a profile.
        if (championPlayerProfileId == null || championPlayerProfileId.Value == Guid.Empty)
            return ApiResponse<TournamentPredictionResultsDto>.Fail("Champion is required.");

        var playerExists = await _db.PlayerProfiles.AnyAsync(p => p.Id == championPlayerProfileId.Value);
        if (!playerExists)
            return ApiResponse<TournamentPredictionResultsDto>.Fail("Champion player not found.");

        var legacyResult = await FinalizeInternalAsync(
            tournamentId, championPlayerProfileId.Value, null, saveEvenIfEmpty: true);
        return ApiResponse<TournamentPredictionResultsDto>.Ok(legacyResult, "Prediction winners recorded.");
    }

    /// <summary>
    /// يحسب النقاط لكل توقع لبطولة معيّنة ويخزّن ملخّص النتائج (الأبطال) داخل
    /// حقل <c>PredictionWinnersJson</c> على البطولة نفسها.
    /// </summary>
    private async Task<TournamentPredictionResultsDto> FinalizeInternalAsync(
        Guid tournamentId,
        Guid championPlayerProfileId,
        Guid? championEntryId,
        bool saveEvenIfEmpty)
    {
        // Predictions are loaded with tracking so the PointsEarned changes below are written by
        // SaveChangesAsync. Running finalization again overwrites both the earlier points and the
        // snapshot.
        var predictions = await _db.Predictions
            .Where(p => p.TournamentId == tournamentId)
            .ToListAsync();

        foreach (var prediction in predictions)
        {
            // In entry mode, only predictions of that exact entry score, so a player-only
            // prediction gets 0 even when its player is in the champion team. In player mode, with
            // champion P, an entry prediction whose first player is P scores 10.
            var isCorrect = championEntryId is { } entryId && entryId != Guid.Empty
                ? prediction.PredictedEntryId == entryId
                : prediction.PredictedWinnerPlayerProfileId == championPlayerProfileId;

            // 10 نقطة لكل توقع صحيح للبطل، 0 غير كده
            prediction.PointsEarned = isCorrect ? 10 : 0;
        }

        // PointsEarned is 10 or 0 at this point, so this keeps only the correct predictions.
        var winnerPredictions = predictions
            .Where(p => p.PointsEarned is > 0)
            .ToList();

        // Distinct users, used for the name lookup and reported as TotalPredictions below.
        var userIds = predictions.Select(p => p.UserId).Distinct().ToList();
        // The champion's id is appended so their name resolves even when nobody picked them.
        var profileIds = predictions
            .Select(p => p.PredictedWinnerPlayerProfileId)
            .Append(championPlayerProfileId)
            .Distinct()
            .ToList();

        var userNames = await _db.Users
            .AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName);

        var playerNames = await BuildPlayerNameMapAsync(profileIds);

        var entryIds = predictions
            .Where(p => p.PredictedEntryId.HasValue)
            .Select(p => p.PredictedEntryId!.Value)
            .Distinct()
            .ToList();

        // The champion entry is added so its team name loads even when no prediction chose it.
        if (championEntryId is { } champEntryId && !entryIds.Contains(champEntryId))
            entryIds.Add(champEntryId);

        // The query is skipped when there are no entry ids.
        var entryNames = entryIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.TournamentPredictionEntries
                .AsNoTracking()
                .Where(e => entryIds.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => e.TeamName);

        string? championName;
        // The champion name prefers the entry's team name, then the champion player's name, and is
        // null when neither is found.
        if (championEntryId is { } championEntryIdValue
            && entryNames.TryGetValue(championEntryIdValue, out var entryName))
        {
            championName = entryName;
        }
        else
        {
            championName = playerNames.GetValueOrDefault(championPlayerProfileId);
        }

        // Winners are sorted by category, then by user name, using the id when the name is
        // missing. A user who was correct in two categories appears twice.
        var winners = winnerPredictions
            .OrderBy(p => p.Category)
            .ThenBy(p => userNames.GetValueOrDefault(p.UserId) ?? p.UserId)
            .Select(p =>
            {
                string predictedName;
                // The predicted name uses the entry's team name when the prediction has an entry,
                // otherwise the player's name, and is empty when unknown.
                if (p.PredictedEntryId is { } predictedEntryId
                    && entryNames.TryGetValue(predictedEntryId, out var teamName))
                {
                    predictedName = teamName;
                }
                else
                {
                    predictedName = playerNames.GetValueOrDefault(p.PredictedWinnerPlayerProfileId) ?? string.Empty;
                }

                return new TournamentPredictionWinnerRecord
                {
                    UserId = p.UserId,
                    FullName = userNames.GetValueOrDefault(p.UserId) ?? p.UserId,
                    Category = p.Category,
                    PredictedPlayerProfileId = p.PredictedWinnerPlayerProfileId,
                    PredictedPlayerName = predictedName,
                    PointsEarned = p.PointsEarned ?? 0
                };
            })
            .ToList();

        // Collapses the winners to one row per user for the count. With 5 users, one correct in
        // two categories and two others correct in one each, there are 4 winner rows, CorrectCount
        // is 3 and TotalPredictions is 5.
        var distinctWinners = winners
            .GroupBy(w => w.UserId)
            .Select(g => g.First())
            .ToList();

        var recordedAt = DateTime.UtcNow;
        var snapshot = new TournamentPredictionResultsSnapshot
        {
            ChampionPlayerProfileId = championPlayerProfileId,
            ChampionName = championName,
            TotalPredictions = userIds.Count,
            CorrectCount = distinctWinners.Count,
            RecordedAt = recordedAt,
            Winners = winners
        };

        // The tournament is loaded with tracking so the snapshot fields below are saved in the
        // same SaveChangesAsync call as the points.
        var tournament = await _db.Tournaments.FirstAsync(t => t.Id == tournamentId);
        tournament.PredictionChampionPlayerProfileId = championPlayerProfileId;
        tournament.PredictionWinnersJson = TournamentPredictionResultsHelper.Serialize(snapshot);
        tournament.PredictionWinnersRecordedAt = recordedAt;
        tournament.UpdatedAt = recordedAt;

        // When saveEvenIfEmpty is false and there are no predictions, these tournament changes
        // stay pending in the context.
        if (predictions.Count > 0 || saveEvenIfEmpty)
            await _db.SaveChangesAsync();

        // The DTO is built from the same snapshot that was serialized onto the tournament.
        return ToResultsDto(snapshot);
    }

    private static TournamentPredictionResultsDto ToResultsDto(TournamentPredictionResultsSnapshot snapshot)
        => TournamentPredictionResultsHelper.ToDto(snapshot);

    /// <summary>
    /// Falls back to TournamentType when Category is blank. When both are blank, or hold nothing
    /// but separators, the result is a single default category; otherwise 'A + B, a' splits to
    /// ['A', 'B', 'a'] and de-duplicates ignoring case to ['A', 'B'].
    /// </summary>
    public static List<string> ParseCategories(Tournament tournament)
    {
        var raw = !string.IsNullOrWhiteSpace(tournament.Category)
            ? tournament.Category!
            : tournament.TournamentType;

        if (string.IsNullOrWhiteSpace(raw))
            return ["عام"];

        var parts = raw.Split(
            ['+', ',', '،', '|', '/'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var list = parts
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return list.Count > 0 ? list : ["عام"];
    }

    /// <summary>
    /// A non-empty explicit list picks and orders a subset of the parsed categories. Explicit ['b',
    /// 'C'] with parsed ['A', 'B'] gives ['B']: 'b' takes the parsed spelling and 'C' is dropped;
    /// when Deserialize returns an empty list, every parsed category is open.
    /// </summary>
    public static List<string> ResolvePredictionCategories(Tournament tournament)
    {
        var explicitList = PredictionCategoriesHelper.Deserialize(tournament.PredictionCategoriesJson);
        if (explicitList.Count == 0)
            return ParseCategories(tournament);

        var all = ParseCategories(tournament);

        // احترام الترتيب اللي اتسجّل في PredictionCategoriesJson، مع استبعاد
        // أي فئة مش موجودة في فئات البطولة.
        return explicitList
            .Select(c => all.FirstOrDefault(a => string.Equals(a, c, StringComparison.OrdinalIgnoreCase)) ?? c)
            .Where(c => all.Any(a => string.Equals(a, c, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The key joins the 32-digit Guid with the trimmed category. Case is handled by the comparer
    /// of the set that holds the keys, not here.
    /// </summary>
    private static string PredictionKey(Guid tournamentId, string category) =>
        $"{tournamentId:N}|{category.Trim()}";

    /// <summary>
    /// A profile whose linked user row is missing is left out of the result, and MapEntry then
    /// shows an empty name for it.
    /// </summary>
    private async Task<Dictionary<Guid, PlayerInfo>> LoadPlayerInfoAsync(IReadOnlyCollection<Guid> playerIds)
    {
        if (playerIds.Count == 0)
            return new Dictionary<Guid, PlayerInfo>();

        // The full name comes from the linked user account, while country and avatar come from the
        // profile.
        return await _db.PlayerProfiles
            .AsNoTracking()
            .Join(
                _db.Users.AsNoTracking(),
                profile => profile.UserId,
                user => user.Id,
                (profile, user) => new { profile, user })
            .Where(x => playerIds.Contains(x.profile.Id))
            .Select(x => new
            {
                x.profile.Id,
                x.user.FullName,
                x.profile.Country,
                x.profile.AvatarUrl
            })
            .ToDictionaryAsync(
                x => x.Id,
                x => new PlayerInfo(x.FullName, x.Country, x.AvatarUrl));
    }

    private static PredictionEntryDto MapEntry(
        TournamentPredictionEntry entry,
        IReadOnlyDictionary<Guid, PlayerInfo> playerInfo)
    {
        // Players are ordered by SortOrder so the first one listed is the entry's representative.
        var players = entry.Players
            .OrderBy(p => p.SortOrder)
            .Select(p =>
            {
                playerInfo.TryGetValue(p.PlayerProfileId, out var info);
                return new PredictionEntryPlayerDto
                {
                    PlayerProfileId = p.PlayerProfileId,
                    FullName = info?.FullName ?? string.Empty,
                    Country = info?.Country,
                    AvatarUrl = info?.AvatarUrl
                };
            })
            .ToList();

        // حماية: لو teamName فاضى/NULL في الداتابيز، label يركب من الأسماء.
        var label = entry.TeamName;
        if (string.IsNullOrWhiteSpace(label))
        {
            // Players A and B with no stored team name give the label 'A / B'. Players with
            // unknown names are left out of the label.
            label = string.Join(" / ", players.Select(p => p.FullName)
                .Where(n => !string.IsNullOrWhiteSpace(n)));
        }

        return new PredictionEntryDto
        {
            Id = entry.Id,
            TournamentId = entry.TournamentId,
            Category = entry.Category,
            TeamName = label,
            SortOrder = entry.SortOrder,
            Players = players
        };
    }

    /// <summary>
    /// Distinct ids and an early return for empty input avoid an unneeded query. Ids with no
    /// profile or user are simply missing from the map, so callers use GetValueOrDefault.
    /// </summary>
    private async Task<Dictionary<Guid, string>> BuildPlayerNameMapAsync(IEnumerable<Guid> playerProfileIds)
    {
        var ids = playerProfileIds.Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<Guid, string>();

        return await _db.PlayerProfiles
            .AsNoTracking()
            .Join(
                _db.Users.AsNoTracking(),
                profile => profile.UserId,
                user => user.Id,
                (profile, user) => new { profile.Id, user.FullName })
            .Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.FullName);
    }

    /// <summary>
    /// Per-player display data used by MapEntry; Country and AvatarUrl may be null.
    /// </summary>
    private sealed record PlayerInfo(string FullName, string? Country, string? AvatarUrl);
}
