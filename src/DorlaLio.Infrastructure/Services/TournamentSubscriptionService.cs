using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

public partial class TournamentSubscriptionService(AppDbContext db, UserManager<ApplicationUser> userManager) : ITournamentSubscriptionService
{
    private readonly AppDbContext _db = db;
    private readonly UserManager<ApplicationUser> _userManager = userManager;

    /// <summary>
    /// The shorter interface overloads include guests and pass a default cancellation token.
    /// </summary>
    public Task<ApiResponse<IEnumerable<TournamentSubscriberDto>>> GetSubscribersAsync(Guid tournamentId, Guid? ageCategoryId = null)
        => GetSubscribersAsync(tournamentId, ageCategoryId, true);

    public Task<ApiResponse<IEnumerable<TournamentAgeCategoryDto>>> GetAgeCategoriesAsync(Guid tournamentId, string? userId = null)
        => GetAgeCategoriesAsync(tournamentId, userId, default);

    public Task<ApiResponse<bool>> RemoveEventSubscriberAsync(Guid tournamentId, Guid eventId, Guid playerProfileId, string actorUserId, string actorRole)
        => RemoveSubscriptionsByPlayerProfileAsync(actorUserId, actorRole, tournamentId, eventId, playerProfileId);

    public Task<ApiResponse<bool>> MergeGuestPartnerAsync(Guid tournamentId, MergeGuestPartnerRequest request, string actorUserId, string actorRole)
        => AdminMergeGuestWithRegisteredAsync(tournamentId, request, actorRole);

    public async Task<ApiResponse<IEnumerable<Guid>>> GetMyTournamentIdsAsync(string userId)
    {
        var ids = await _db.TournamentSubscriptions.AsNoTracking()
            .Where(s => s.UserId == userId)
            .Select(s => s.TournamentId)
            .Distinct()
            .ToListAsync();
        return ApiResponse<IEnumerable<Guid>>.Ok(ids);
    }

    /// <summary>
    /// Upserts one row per user and competition category, so subscribing again updates rows instead
    /// of duplicating them. Any failing entry returns before SaveChangesAsync, so nothing from the
    /// request is stored, including rows staged for earlier entries.
    /// </summary>
    public async Task<ApiResponse<TournamentSubscriptionResultDto>> SubscribeAsync(Guid tournamentId, string userId, SubscribeToTournamentRequest request)
    {
        var tournament = await _db.Tournaments.Include(t => t.OrganizerProfile)
            .FirstOrDefaultAsync(t => t.Id == tournamentId && !t.IsExternalPrediction);
        if (tournament is null)
            return ApiResponse<TournamentSubscriptionResultDto>.Fail("البطولة غير موجودة.");

        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
            return ApiResponse<TournamentSubscriptionResultDto>.Fail("المستخدم غير موجود.");

        // With no usable entries, one blank entry still creates or updates a single row with a
        // null category.
        var entries = NormalizeEntries(request, CompetitionCategories.Parse(tournament.Category));
        if (entries.Count == 0)
            entries.Add(new SubscribeCompetitionEntryRequest());

        var categories = await _db.TournamentAgeCategories.AsNoTracking()
            .Where(c => c.TournamentId == tournamentId)
            .ToListAsync();
        // Loaded with tracking because matching rows are edited in place. Later entries also use
        // this list to find rows and count category members.
        var subscriptions = await _db.TournamentSubscriptions
            .Where(s => s.TournamentId == tournamentId)
            .ToListAsync();
        var (age, gender) = await GetPlayerAgeAndGenderAsync(userId);
        var profileId = await _db.PlayerProfiles.AsNoTracking()
            .Where(p => p.UserId == userId).Select(p => (Guid?)p.Id).FirstOrDefaultAsync();
        var extras = TournamentExtrasHelper.Deserialize(tournament.ExtrasJson);
        var name = await DisplayNameAsync(userId, user.FullName, user.Email ?? string.Empty);
        // Without a receipt, a row's existing receipt and payment status are left as they are.
        var receipt = string.IsNullOrWhiteSpace(request?.PaymentReceiptUrl) ? null : request.PaymentReceiptUrl.Trim();

        foreach (var entry in entries)
        {
            var error = await ValidatePartnerAsync(userId, entry);
            if (error is not null)
                return ApiResponse<TournamentSubscriptionResultDto>.Fail(error);

            var category = string.IsNullOrWhiteSpace(entry.CompetitionCategory) ? null : entry.CompetitionCategory.Trim();
            // An age category is linked when its Arabic or English name matches the competition
            // category.
            var ageCategory = categories.FirstOrDefault(c =>
                CompetitionCategories.NamesMatch(c.Name, category) || CompetitionCategories.NamesMatch(c.NameEn, category));
            // An existing row matches on the same category name, or when both the entry and the
            // row have no category.
            var row = subscriptions.FirstOrDefault(s => s.UserId == userId
                && (CompetitionCategories.NamesMatch(s.CompetitionCategory, category) || (category is null && s.CompetitionCategory is null)));

            if (ageCategory is not null)
            {
                // Members are rows with this AgeCategoryId, plus rows with a null AgeCategoryId
                // whose category text names it. Only JOINED and OPEN pass.
                var state = ResolveJoinState(userId, ageCategory, subscriptions
                    .Where(s => s.AgeCategoryId == ageCategory.Id
                        || (s.AgeCategoryId == null && (CompetitionCategories.NamesMatch(ageCategory.Name, s.CompetitionCategory)
                            || CompetitionCategories.NamesMatch(ageCategory.NameEn, s.CompetitionCategory))))
                    .Select(s => s.UserId), age, gender);
                var reason = state switch
                {
                    "AGE_MISMATCH" => "عذراً، عمرك غير مطابق لفئة هذه المجموعة.",
                    "GENDER_MISMATCH" => "عذراً، هذه المجموعة غير متاحة لجنسك.",
                    "FULL" => "اكتمل عدد المشتركين في هذه المجموعة.",
                    _ => null
                };
                if (reason is not null)
                    return ApiResponse<TournamentSubscriptionResultDto>.Fail(reason);
            }

            if (row is null)
            {
                row = new TournamentSubscription
                {
                    Id = Guid.NewGuid(),
                    TournamentId = tournamentId,
                    UserId = userId,
                    CreatedAt = DateTime.UtcNow
                };
                _db.TournamentSubscriptions.Add(row);
                // Added to the local list so later entries in the same request see it and count it
                // towards MaxPlayers.
                subscriptions.Add(row);
            }

            row.FullName = name;
            row.Email = user.Email;
            // A snapshot taken now from the guest email suffix; GetSubscribersAsync re-derives the
            // flag from the user's current email.
            row.IsGuest = user.Email?.EndsWith("@guest.welmera.local") == true;
            row.AgeCategoryId = ageCategory?.Id;
            row.CompetitionCategory = category;
            row.TeamName = string.IsNullOrWhiteSpace(entry.TeamName) ? null : entry.TeamName.Trim();
            row.PartnerPlayerProfileId = entry.PartnerPlayerProfileId;
            row.PartnerGuestName = string.IsNullOrWhiteSpace(entry.PartnerGuestName) ? null : entry.PartnerGuestName.Trim();
            row.UnitFee = ResolveCategoryFee(tournament, extras, category);
            // Records the caller's and the partner's profile ids, skipping whichever is null.
            row.MetadataJson = TournamentSportsDisclaimerHelper.Serialize(category, userId,
                new[] { profileId, entry.PartnerPlayerProfileId }.OfType<Guid>());
            // A new receipt restarts review: status goes back to Pending and the review time is
            // cleared.
            if (receipt is not null)
            {
                row.PaymentReceiptUrl = receipt;
                row.PaymentStatus = SubscriptionPaymentStatus.Pending;
                row.PaymentReviewedAt = null;
            }
        }

        // One notice per call, however many entries were saved. An admin who subscribes also
        // receives one.
        foreach (var adminId in await TournamentAdminIdsAsync(tournament))
        {
            _db.Notifications.Add(new Notification
            {
                Id = Guid.NewGuid(),
                UserId = adminId,
                Type = NotificationType.TournamentAnnouncement,
                Title = "اشتراك جديد",
                Message = $"{name} اشترك في {tournament.Name}.",
                RelatedEntityId = tournament.Id,
                CreatedAt = DateTime.UtcNow
            });
        }

        // A single save commits the subscription rows and the notifications together.
        await _db.SaveChangesAsync();
        return ApiResponse<TournamentSubscriptionResultDto>.Ok(
            new TournamentSubscriptionResultDto { IsSubscribed = true, SubscriberCount = await CountAsync(tournamentId) });
    }

    /// <summary>
    /// Removes every entry the user has in this tournament, not just one category.
    /// </summary>
    public async Task<ApiResponse<TournamentSubscriptionResultDto>> UnsubscribeAsync(Guid tournamentId, string userId)
    {
        var rows = await _db.TournamentSubscriptions
            .Where(s => s.TournamentId == tournamentId && s.UserId == userId)
            .ToListAsync();
        if (rows.Count == 0)
            return ApiResponse<TournamentSubscriptionResultDto>.Fail("أنت غير مشترك في هذه البطولة.");

        _db.TournamentSubscriptions.RemoveRange(rows);
        await _db.SaveChangesAsync();
        return ApiResponse<TournamentSubscriptionResultDto>.Ok(
            new TournamentSubscriptionResultDto { IsSubscribed = false, SubscriberCount = await CountAsync(tournamentId) });
    }

    public async Task<ApiResponse<IEnumerable<TournamentSubscriberDto>>> UpdatePaymentStatusAsync(
        Guid tournamentId, string subscriberUserId, string status, string actorUserId, string actorRole)
    {
        // Access is checked before anything else, so callers without access learn nothing about
        // the subscriber.
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, actorUserId, actorRole))
            return ApiResponse<IEnumerable<TournamentSubscriberDto>>.Fail("Access denied.");

        // TryParse also accepts numeric text, and "7" would parse to an undefined value; IsDefined
        // rejects it. Names are matched case-insensitively.
        if (!Enum.TryParse<SubscriptionPaymentStatus>(status, true, out var paymentStatus)
            || !Enum.IsDefined(paymentStatus))
            return ApiResponse<IEnumerable<TournamentSubscriberDto>>.Fail("حالة الدفع غير صالحة.");

        var rows = await _db.TournamentSubscriptions
            .Where(s => s.TournamentId == tournamentId && s.UserId == subscriberUserId)
            .ToListAsync();
        if (rows.Count == 0)
            return ApiResponse<IEnumerable<TournamentSubscriberDto>>.Fail("المشترك غير موجود.");

        // The status applies to all of the subscriber's rows in this tournament. The review time
        // is stamped even when the status is set back to Pending.
        foreach (var row in rows)
        {
            row.PaymentStatus = paymentStatus;
            row.PaymentReviewedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync();

        // Rebuilds the full list with guests, then keeps only this subscriber's rows.
        var subscribers = await GetSubscribersAsync(tournamentId, null, true);
        return ApiResponse<IEnumerable<TournamentSubscriberDto>>.Ok(
            subscribers.Data!.Where(s => s.UserId == subscriberUserId).ToList());
    }

    public async Task<ApiResponse<TournamentAgeCategoryDto>> CreateAgeCategoryAsync(
        Guid tournamentId, UpsertTournamentAgeCategoryRequest request, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<TournamentAgeCategoryDto>.Fail("Access denied.");
        if (!await _db.Tournaments.AnyAsync(t => t.Id == tournamentId))
            return ApiResponse<TournamentAgeCategoryDto>.Fail("البطولة غير موجودة.");

        var error = ValidateCategory(request);
        if (error is not null)
            return ApiResponse<TournamentAgeCategoryDto>.Fail(error);

        var category = new TournamentAgeCategory { Id = Guid.NewGuid(), TournamentId = tournamentId };
        Apply(category, request);
        _db.TournamentAgeCategories.Add(category);
        await _db.SaveChangesAsync();
        // A new category has no members yet, so it reports 0 players and CanJoin true.
        return ApiResponse<TournamentAgeCategoryDto>.Ok(ToDto(category, true, 0));
    }

    public async Task<ApiResponse<TournamentAgeCategoryDto>> UpdateAgeCategoryAsync(
        Guid tournamentId, Guid categoryId, UpsertTournamentAgeCategoryRequest request, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<TournamentAgeCategoryDto>.Fail("Access denied.");

        var category = await _db.TournamentAgeCategories
            .FirstOrDefaultAsync(c => c.Id == categoryId && c.TournamentId == tournamentId);
        if (category is null)
            return ApiResponse<TournamentAgeCategoryDto>.Fail("الفئة غير موجودة.");

        var error = ValidateCategory(request);
        if (error is not null)
            return ApiResponse<TournamentAgeCategoryDto>.Fail(error);

        Apply(category, request);
        await _db.SaveChangesAsync();
        // Counts rows, so a user with two entries in this category counts twice.
        var count = await _db.TournamentSubscriptions.CountAsync(s => s.AgeCategoryId == categoryId);
        return ApiResponse<TournamentAgeCategoryDto>.Ok(ToDto(category, true, count));
    }

    public async Task<ApiResponse<bool>> DeleteAgeCategoryAsync(Guid tournamentId, Guid categoryId, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<bool>.Fail("Access denied.");

        var category = await _db.TournamentAgeCategories
            .FirstOrDefaultAsync(c => c.Id == categoryId && c.TournamentId == tournamentId);
        if (category is null)
            return ApiResponse<bool>.Fail("الفئة غير موجودة.");

        _db.TournamentAgeCategories.Remove(category);
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true);
    }

    public async Task<ApiResponse<IEnumerable<TournamentAgeCategoryDto>>> SeedDefaultAgeCategoriesAsync(Guid tournamentId, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<IEnumerable<TournamentAgeCategoryDto>>.Fail("Access denied.");
        if (!await _db.Tournaments.AnyAsync(t => t.Id == tournamentId))
            return ApiResponse<IEnumerable<TournamentAgeCategoryDto>>.Fail("البطولة غير موجودة.");

        var existing = await _db.TournamentAgeCategories
            .Where(c => c.TournamentId == tournamentId)
            .Select(c => c.Name)
            .ToListAsync();
        // Matches defaults only on the Arabic Name, so running the seed again adds just the
        // missing ones. A default whose Name was edited is added again.
        foreach (var d in DefaultCategories.Where(d => !existing.Any(n => CompetitionCategories.NamesMatch(n, d.Name))))
        {
            _db.TournamentAgeCategories.Add(new TournamentAgeCategory
            {
                Id = Guid.NewGuid(),
                TournamentId = tournamentId,
                Name = d.Name,
                NameEn = d.NameEn,
                MinAge = d.Min,
                MaxAge = d.Max,
                SortOrder = d.Sort
            });
        }
        await _db.SaveChangesAsync();
        // The refreshed list is returned without a user, so nothing in it is personalised.
        return await GetAgeCategoriesAsync(tournamentId, null, default);
    }

    /// <summary>
    /// Checks run in order (name, then ages, then gender), and the first error is returned.
    /// </summary>
    private static string? ValidateCategory(UpsertTournamentAgeCategoryRequest request)
        => string.IsNullOrWhiteSpace(request.Name) ? "اسم الفئة مطلوب." : ValidateAges(request.MinAge, request.MaxAge) ?? ValidateGender(request.TargetGender);

    private static void Apply(TournamentAgeCategory category, UpsertTournamentAgeCategoryRequest request)
    {
        category.Name = request.Name.Trim();
        category.NameEn = string.IsNullOrWhiteSpace(request.NameEn) ? null : request.NameEn.Trim();
        category.MinAge = request.MinAge;
        category.MaxAge = request.MaxAge;
        // Stored normalized, so "ذكر" is saved as "male" and GenderMatches compares like with
        // like.
        category.TargetGender = NormalizeGender(request.TargetGender);
        category.MaxPlayers = request.MaxPlayers;
        category.SortOrder = request.SortOrder;
        category.IsMatchEligible = request.IsMatchEligible;
    }

    /// <summary>
    /// The order matters. An existing member is JOINED before any check, so a later age or limit
    /// change does not lock them out. An age-restricted category with an unknown player age gives
    /// AGE_MISMATCH.
    /// </summary>
    private static string ResolveJoinState(string userId, TournamentAgeCategory c, IEnumerable<string> userIds, int? playerAge, string? playerGender)
    {
        var ids = userIds.ToList();
        if (ids.Contains(userId))
            return "JOINED";
        if ((c.MinAge is not null || c.MaxAge is not null) && (playerAge is null || !IsEligible(playerAge.Value, c.MinAge, c.MaxAge)))
            return "AGE_MISMATCH";
        if (!GenderMatches(c.TargetGender, playerGender))
            return "GENDER_MISMATCH";
        // MaxPlayers of null or 0 means no limit. The count is of rows: with MaxPlayers 8 and 8
        // member rows, the category is FULL.
        return c.MaxPlayers > 0 && ids.Count >= c.MaxPlayers ? "FULL" : "OPEN";
    }

    /// <summary>
    /// Runs of spaces are collapsed before NormalizeKey, so "Ali  Hassan" equals "Ali Hassan". A
    /// blank name never matches.
    /// </summary>
    private static bool SamePersonName(string? name, string other)
        => !string.IsNullOrWhiteSpace(name)
           && CompetitionCategories.NormalizeKey(string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
              == CompetitionCategories.NormalizeKey(string.Join(' ', other.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
}
