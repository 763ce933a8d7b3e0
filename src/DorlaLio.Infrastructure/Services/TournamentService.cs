/*
 * Reads, creates, updates and deletes tournaments through one shared EF Core context, then fills
 * in extra fields on the resulting DTOs. The list and detail reads hide external-prediction
 * tournaments, and the public list also hides drafts. They filter, order and page the rows,
 * translate them to English on demand, map them to DTOs, and then attach a knockout flag and
 * subscriber counts in batched queries. Create and update copy request fields through
 * ApplyDetails, translate, save, and then sync the tournament's events from its categories.
 * Setting a tournament to Completed can award champion prediction points.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Mapping;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

/// <summary>
/// The four dependencies are primary-constructor parameters captured for every method. All queries
/// and every SaveChangesAsync run through the single db context, so the entities loaded in a call
/// stay tracked for its later saves.
/// </summary>
public class TournamentService(
    AppDbContext db,
    Application.Interfaces.IContentTranslationService translator,
    IContentDisplayService displayService,
    IPredictionService predictionService) : ITournamentService
{
    /// <summary>
    /// Public listing. Filters build up on one IQueryable. When timing is not given, upcoming and
    /// past rows are merged and paged in memory; otherwise ordering and paging run in the database.
    /// </summary>
    public async Task<ApiResponse<PagedResult<TournamentDto>>> GetTournamentsAsync(
        int page,
        int pageSize,
        string? search = null,
        TournamentStatus? status = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        string? lang = null,
        string? timing = null,
        DateTime? referenceDate = null,
        string? userId = null)
    {
        // Out-of-range paging is corrected rather than rejected: page 0 becomes 1, and pageSize 0
        // becomes 1 while 500 becomes 100.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);

        // Drafts and external-prediction tournaments are excluded at the root, so both counting
        // paths and every later filter never see them.
        var query = db.Tournaments
            .Include(t => t.OrganizerProfile)
            .Where(t => t.Status != TournamentStatus.Draft && !t.IsExternalPrediction);

        // This filter narrows the base query further, so asking for Draft always returns an empty
        // page.
        if (status.HasValue)
            query = query.Where(t => t.Status == status.Value);

        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // The trimmed term matches any of five text columns as a substring, and one hit in any
            // column keeps the row.
            query = query.Where(t =>
                t.Name.Contains(term) ||
                t.Location.Contains(term) ||
                t.Description.Contains(term) ||
                t.TournamentType.Contains(term) ||
                t.Category.Contains(term));
        }

        // Only the calendar day is compared. If refDay is the 10th, a tournament ending on the
        // 10th still counts as upcoming and one ending on the 9th counts as past.
        var refDay = (referenceDate ?? DateTime.UtcNow).Date;
        if (!string.IsNullOrWhiteSpace(timing))
        {
            // A value other than these three adds no filter, but it is still non-empty, so it
            // takes the database-sorted branch below.
            switch (timing.Trim().ToLowerInvariant())
            {
                case "upcoming":
                case "current":
                    query = query.Where(t => t.EndDate.Date >= refDay);
                    break;
                case "past":
                    query = query.Where(t => t.EndDate.Date < refDay);
                    break;
            }
        }

        // Keeps tournaments that overlap the range at all. A range covering the 5th to the 7th
        // keeps a tournament that runs from the 1st to the 6th.
        var (fromUtc, toExclusive) = DateRangeFilter.Normalize(fromDate, toDate);
        if (fromUtc.HasValue)
            query = query.Where(t => t.EndDate >= fromUtc.Value);
        if (toExclusive.HasValue)
            query = query.Where(t => t.StartDate < toExclusive.Value);

        // The display settings are only used for the configured sort in the timing branch.
        var settings = await displayService.GetSettingsAsync();
        var timingNorm = timing?.Trim().ToLowerInvariant();

        List<Tournament> items;
        int total;

        // With no timing, every matching row is loaded. Upcoming rows come first, soonest start
        // first, then past rows, latest start first.
        if (string.IsNullOrEmpty(timingNorm))
        {
            var upcomingList = await query
                .Where(t => t.EndDate.Date >= refDay)
                .OrderBy(t => t.StartDate)
                .ToListAsync();
            var pastList = await query
                .Where(t => t.EndDate.Date < refDay)
                .OrderByDescending(t => t.StartDate)
                .ToListAsync();

            // For example, with 12 upcoming and 5 past rows, page 2 of size 10 gives a total of
            // 17, and the page holds the last 2 upcoming rows followed by all 5 past ones.
            var merged = upcomingList.Concat(pastList).ToList();
            total = merged.Count;
            items = merged.Skip((page - 1) * pageSize).Take(pageSize).ToList();
        }
        else
        {
            // The count is taken on the filtered query before ordering and paging.
            total = await query.CountAsync();
            // Upcoming and current sort by start date ascending. Past and unrecognized timing
            // values use the sort mode from the display settings.
            var orderedQuery = timingNorm is "upcoming" or "current"
                ? query.OrderBy(t => t.StartDate)
                : DisplayOrderHelper.ApplyTournamentSort(query, settings.TournamentsSortMode);

            items = await orderedQuery
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();
        }

        // Only the rows on this page are translated, and any new translations are saved before
        // mapping.
        if (LocalizationHelper.UseEnglish(lang))
            await EnsureTournamentTranslationsAsync(items);

        var publicDtos = items.Select(t => EntityMappers.ToDto(t, lang)).ToList();
        // Both enrichment steps take the whole page and query once each, instead of once per
        // tournament.
        await ApplyHasKnockoutAsync(publicDtos);
        await ApplySubscriberStateAsync(publicDtos, userId);

        return ApiResponse<PagedResult<TournamentDto>>.Ok(new PagedResult<TournamentDto>
        {
            Items = publicDtos,
            TotalCount = total,
            Page = page,
            PageSize = pageSize
        });
    }

    /// <summary>Organizer list — includes drafts and cancelled.</summary>
    public async Task<ApiResponse<PagedResult<TournamentDto>>> GetTournamentsForManageAsync(
        int page,
        int pageSize,
        DateTime? fromDate = null,
        DateTime? toDate = null)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);

        // Unlike the public list, there is no status filter and no external-prediction filter
        // here.
        var query = db.Tournaments
            .Include(t => t.OrganizerProfile)
            .AsQueryable();

        var (fromUtc, toExclusive) = DateRangeFilter.Normalize(fromDate, toDate);
        if (fromUtc.HasValue)
            query = query.Where(t => t.EndDate >= fromUtc.Value);
        if (toExclusive.HasValue)
            query = query.Where(t => t.StartDate < toExclusive.Value);

        var total = await query.CountAsync();
        var settings = await displayService.GetSettingsAsync();
        var items = await DisplayOrderHelper.ApplyTournamentSort(query, settings.TournamentsSortMode)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        var ids = items.Select(t => t.Id).ToList();
        // A single grouped query counts distinct predicting users per tournament. Tournaments with
        // no predictions are missing from the map, so GetValueOrDefault yields 0.
        var countMap = await db.Predictions.AsNoTracking()
            .Where(p => ids.Contains(p.TournamentId))
            .GroupBy(p => p.TournamentId)
            .Select(g => new { TournamentId = g.Key, Count = g.Select(x => x.UserId).Distinct().Count() })
            .ToDictionaryAsync(x => x.TournamentId, x => x.Count);

        var manageDtos = items.Select(t =>
        {
            var dto = EntityMappers.ToDto(t);
            dto.PredictionCount = countMap.GetValueOrDefault(t.Id);
            return dto;
        }).ToList();
        // With no user, IsSubscribed is false for every row and only the counts are filled.
        await ApplySubscriberStateAsync(manageDtos, null);

        return ApiResponse<PagedResult<TournamentDto>>.Ok(new PagedResult<TournamentDto>
        {
            Items = manageDtos,
            TotalCount = total,
            Page = page,
            PageSize = pageSize
        });
    }

    public async Task<ApiResponse<TournamentDto>> GetTournamentByIdAsync(Guid id, string? lang = null, string? userId = null)
    {
        var tournament = await db.Tournaments.Include(t => t.OrganizerProfile).FirstOrDefaultAsync(t => t.Id == id);
        // An external-prediction tournament is reported the same way as a missing one. Drafts are
        // not excluded here.
        if (tournament is null || tournament.IsExternalPrediction)
            return ApiResponse<TournamentDto>.Fail("Tournament not found.");

        if (LocalizationHelper.UseEnglish(lang))
            await EnsureTournamentTranslationsAsync([tournament]);

        var dto = EntityMappers.ToDto(tournament, lang);
        // The count is of distinct users, so a user with several predictions counts once.
        dto.PredictionCount = await db.Predictions.Where(p => p.TournamentId == id).Select(p => p.UserId).Distinct().CountAsync();
        await ApplyHasKnockoutAsync([dto]);
        await ApplySubscriberStateAsync([dto], userId);
        return ApiResponse<TournamentDto>.Ok(dto);
    }

    public async Task<ApiResponse<TournamentDto>> CreateTournamentAsync(CreateTournamentRequest request, string userId)
    {
        // A missing end date makes a one-day event. An end date equal to the start date passes the
        // check.
        var endDate = request.EndDate ?? request.StartDate;
        if (endDate < request.StartDate)
            return ApiResponse<TournamentDto>.Fail("End date must be after start date.");

        var now = DateTime.UtcNow;
        // The first tournament of a user without an organizer profile creates one. It is named
        // after the user's full name or, when that is blank, the fixed fallback name, and it is
        // saved in its own SaveChangesAsync.
        var organizer = await db.OrganizerProfiles.FirstOrDefaultAsync(o => o.UserId == userId);
        if (organizer is null)
        {
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId);
            organizer = new OrganizerProfile
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                CompanyName = string.IsNullOrWhiteSpace(user?.FullName) ? "Welmera" : user!.FullName!,
                CreatedAt = now
            };
            db.OrganizerProfiles.Add(organizer);
            await db.SaveChangesAsync();
        }

        // New tournaments are always Published, whatever the request holds.
        var tournament = new Tournament
        {
            Id = Guid.NewGuid(),
            Name = request.Name,
            Description = request.Description,
            StartDate = request.StartDate,
            EndDate = endDate,
            Location = request.Location,
            Status = TournamentStatus.Published,
            OrganizerProfileId = organizer.Id,
            ImageUrl = request.ImageUrl,
            VideoUrl = request.VideoUrl,
            CreatedAt = now,
            UpdatedAt = now
        };
        // ApplyDetails can replace ImageUrl and VideoUrl set just above with entries from
        // MediaFiles.
        ApplyDetails(tournament, request);
        await translator.TranslateTournamentAsync(tournament);

        db.Tournaments.Add(tournament);
        // The tournament row is saved before the event sync, which works from the tournament id
        // through the same context.
        await db.SaveChangesAsync();

        // When categories are given, events are synced. CategoryEn is rebuilt when it is blank or
        // its entry count differs from Category's, for example when 3 categories yield only 2
        // English entries. Each label is resolved to English, or kept as it is when it has no
        // English form.
        var selected = CompetitionCategories.Parse(tournament.Category);
        if (selected.Count > 0)
        {
            await TournamentEventService.SyncEventsFromCategoriesInternalAsync(db, tournament.Id);
            var labels = selected.Select(a => CompetitionCategories.ResolveEnglish(a) ?? a).ToList();
            if (string.IsNullOrWhiteSpace(tournament.CategoryEn)
                || CompetitionCategories.Parse(tournament.CategoryEn).Count != selected.Count)
            {
                tournament.CategoryEn = CompetitionCategories.Join(labels);
                await db.SaveChangesAsync();
            }
        }
        else
        {
            // With no categories, default events are created, and both category fields are set
            // from them, joined with " + ".
            await TournamentEventService.EnsureDefaultEventsAsync(db, tournament.Id);
            tournament.Category = string.Join(" + ", TournamentEventService.DefaultEvents.Select(e => e.Category));
            tournament.CategoryEn = string.Join(" + ", TournamentEventService.DefaultEvents.Select(e => e.CategoryEn));
            await db.SaveChangesAsync();
        }
        // The organizer is set on the navigation so the mapper has it, including a profile created
        // just above. Prediction and subscriber fields are not filled in on create.
        tournament.OrganizerProfile = organizer;

        return ApiResponse<TournamentDto>.Ok(EntityMappers.ToDto(tournament), "Tournament created.");
    }

    public async Task<ApiResponse<TournamentDto>> UpdateTournamentAsync(Guid id, UpdateTournamentRequest request, string userId, string userRole)
    {
        // Access is checked before the tournament is loaded, so a caller without access gets
        // "Access denied." even for an unknown id.
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(db, id, userId, userRole))
            return ApiResponse<TournamentDto>.Fail("Access denied.");

        var tournament = await db.Tournaments.Include(t => t.OrganizerProfile).FirstOrDefaultAsync(t => t.Id == id);
        if (tournament is null)
            return ApiResponse<TournamentDto>.Fail("Tournament not found.");

        var endDate = request.EndDate ?? request.StartDate;
        if (endDate < request.StartDate)
            return ApiResponse<TournamentDto>.Fail("End date must be after start date.");

        // The old status is kept so the award below fires only on a transition to Completed.
        var previousStatus = tournament.Status;
        tournament.Name = request.Name;
        tournament.Description = request.Description;
        tournament.StartDate = request.StartDate;
        tournament.EndDate = endDate;
        tournament.Location = request.Location;
        // The status comes straight from the request, so an update can move a tournament to any
        // status, including Draft.
        tournament.Status = request.Status;
        tournament.ImageUrl = request.ImageUrl;
        tournament.VideoUrl = request.VideoUrl;
        ApplyDetails(tournament, request);
        tournament.UpdatedAt = DateTime.UtcNow;
        await translator.TranslateTournamentAsync(tournament);

        // This uses the same CategoryEn rebuild rule as create. An empty category list syncs no
        // events and does not add defaults.
        var selectedEdit = CompetitionCategories.Parse(tournament.Category);
        if (selectedEdit.Count > 0)
        {
            var labelsEdit = selectedEdit.Select(a => CompetitionCategories.ResolveEnglish(a) ?? a).ToList();
            if (string.IsNullOrWhiteSpace(tournament.CategoryEn)
                || CompetitionCategories.Parse(tournament.CategoryEn).Count != selectedEdit.Count)
            {
                tournament.CategoryEn = CompetitionCategories.Join(labelsEdit);
            }
        }

        await db.SaveChangesAsync();
        if (selectedEdit.Count > 0)
            await TournamentEventService.SyncEventsFromCategoriesInternalAsync(db, tournament.Id);

        // Points are awarded only when the tournament moves into Completed and
        // PredictionWinnersJson is still blank. Saving an already completed tournament again
        // therefore awards nothing.
        if (request.Status == TournamentStatus.Completed &&
            previousStatus != TournamentStatus.Completed &&
            string.IsNullOrWhiteSpace(tournament.PredictionWinnersJson))
        {
            // When no final with a winner is found, no points are awarded and the update still
            // succeeds.
            var championPlayerId = await TryResolveChampionPlayerIdAsync(id);
            if (championPlayerId.HasValue)
                await predictionService.AwardTournamentChampionPointsAsync(id, championPlayerId.Value);
        }

        // FirstAsync throws if the row no longer exists, so it relies on the tournament still
        // being present after the saves above.
        tournament = await db.Tournaments.Include(t => t.OrganizerProfile).FirstAsync(t => t.Id == id);
        var dto = EntityMappers.ToDto(tournament);
        dto.PredictionCount = await db.Predictions.Where(p => p.TournamentId == id).Select(p => p.UserId).Distinct().CountAsync();
        return ApiResponse<TournamentDto>.Ok(dto, "Tournament updated.");
    }

    private async Task<Guid?> TryResolveChampionPlayerIdAsync(Guid tournamentId)
    {
        // All matches that have a recorded winner are loaded, latest scheduled first. The
        // final-round test runs in memory after ToListAsync, and the latest final with a winner
        // decides the champion.
        var championMatch = (await db.Matches
                .Include(m => m.Result)
                .Where(m => m.TournamentId == tournamentId && m.Result != null && m.Result.WinnerPlayerProfileId != null)
                .OrderByDescending(m => m.ScheduledAt)
                .ToListAsync())
            .FirstOrDefault(m => MatchService.IsExactFinalRound(m.Round));
        return championMatch?.Result?.WinnerPlayerProfileId;
    }

    public async Task<ApiResponse<bool>> DeleteTournamentAsync(Guid id, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(db, id, userId, userRole))
            return ApiResponse<bool>.Fail("Access denied.");

        var tournament = await db.Tournaments.FirstOrDefaultAsync(t => t.Id == id);
        if (tournament is null)
            return ApiResponse<bool>.Fail("Tournament not found.");

        // Links between this tournament's matches are cleared first. These updates and the removal
        // are sent in the same SaveChangesAsync.
        var matches = await db.Matches.Where(m => m.TournamentId == id).ToListAsync();
        foreach (var m in matches)
        {
            m.Slot1FromMatchId = null;
            m.Slot2FromMatchId = null;
            m.WinnerSourceMatchId = null;
        }

        db.Tournaments.Remove(tournament);
        await db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true, "Tournament deleted.");
    }

    public async Task<ApiResponse<IEnumerable<TournamentDto>>> GetOrganizerTournamentsAsync(string userId)
    {
        // Tournaments the user owns and tournaments with an approved staff assignment are merged,
        // and Distinct drops ids that appear in both lists.
        var ownedIds = await db.Tournaments
            .Where(t => t.OrganizerProfile.UserId == userId && !t.IsExternalPrediction)
            .Select(t => t.Id)
            .ToListAsync();

        var staffIds = await db.TournamentStaffAssignments
            .Where(a => a.UserId == userId && a.IsApproved)
            .Select(a => a.TournamentId)
            .ToListAsync();

        var allIds = ownedIds.Concat(staffIds).Distinct().ToList();

        // External-prediction tournaments reached through staff assignments are removed by this
        // second filter. The result is not paged and lists the newest start first.
        var items = await db.Tournaments
            .Include(t => t.OrganizerProfile)
            .Where(t => allIds.Contains(t.Id) && !t.IsExternalPrediction)
            .OrderByDescending(t => t.StartDate)
            .ToListAsync();

        var organizerDtos = items.Select(t => EntityMappers.ToDto(t)).ToList();
        await ApplySubscriberStateAsync(organizerDtos, userId);
        return ApiResponse<IEnumerable<TournamentDto>>.Ok(organizerDtos);
    }

    private async Task ApplyHasKnockoutAsync(IList<TournamentDto> dtos)
    {
        // The early return avoids a query with an empty id list.
        if (dtos.Count == 0) return;
        var ids = dtos.Select(t => t.Id).ToList();
        // HasKnockout is true when at least one match of the tournament has DrawStage exactly
        // "knockout".
        var withKnockout = await db.Matches.AsNoTracking()
            .Where(m => ids.Contains(m.TournamentId) && m.DrawStage == "knockout")
            .Select(m => m.TournamentId)
            .Distinct()
            .ToListAsync();
        var set = withKnockout.ToHashSet();
        foreach (var dto in dtos)
            dto.HasKnockout = set.Contains(dto.Id);
    }

    private async Task ApplySubscriberStateAsync(IList<TournamentDto> dtos, string? userId)
    {
        if (dtos.Count == 0) return;
        var ids = dtos.Select(t => t.Id).ToList();
        // Subscribers are counted as distinct users per tournament, and tournaments without
        // subscribers get 0 through GetValueOrDefault.
        var countMap = await db.TournamentSubscriptions.AsNoTracking()
            .Where(s => ids.Contains(s.TournamentId))
            .GroupBy(s => s.TournamentId)
            .Select(g => new { TournamentId = g.Key, Count = g.Select(x => x.UserId).Distinct().Count() })
            .ToDictionaryAsync(x => x.TournamentId, x => x.Count);

        var subscribed = new HashSet<Guid>();
        // The user's own subscriptions are only queried when a non-blank user id is given.
        // Otherwise the empty set makes every IsSubscribed false.
        if (!string.IsNullOrWhiteSpace(userId))
        {
            var userSubs = await db.TournamentSubscriptions.AsNoTracking()
                .Where(s => s.UserId == userId && ids.Contains(s.TournamentId))
                .Select(s => s.TournamentId)
                .ToListAsync();
            subscribed = userSubs.ToHashSet();
        }

        foreach (var dto in dtos)
        {
            dto.SubscriberCount = countMap.GetValueOrDefault(dto.Id);
            dto.IsSubscribed = subscribed.Contains(dto.Id);
        }
    }

    /// <summary>
    /// Copies the shared detail fields onto the entity with defaults: MaxParticipants of 0 or less
    /// becomes 16, a negative CurrentParticipants becomes 0, a blank currency becomes "EGP", and
    /// null ResultsText becomes empty.
    /// </summary>
    private static void ApplyDetails(Tournament tournament, CreateTournamentRequest request)
    {
        tournament.TournamentType = request.TournamentType;
        tournament.Category = request.Category;
        tournament.MaxParticipants = request.MaxParticipants > 0 ? request.MaxParticipants : 16;
        tournament.CurrentParticipants = Math.Max(0, request.CurrentParticipants);
        tournament.RegistrationFee = request.RegistrationFee;
        tournament.Currency = string.IsNullOrWhiteSpace(request.Currency) ? "EGP" : request.Currency;
        tournament.Prizes = request.Prizes;
        tournament.PredictionPrizes = request.PredictionPrizes;
        tournament.PredictionClosesAt = request.PredictionClosesAt;
        tournament.PredictionCategoriesJson = PredictionCategoriesHelper.Serialize(request.PredictionCategories);
        tournament.FormatRules = request.FormatRules;
        tournament.RegistrationInfo = request.RegistrationInfo;
        tournament.ExtrasJson = TournamentExtrasHelper.Serialize(request.Extras);
        tournament.ShowJoinButton = request.ShowJoinButton;
        tournament.ShowSubscribersButton = request.ShowSubscribersButton;
        tournament.ResultsText = request.ResultsText?.Trim() ?? string.Empty;
        tournament.ResultsFilesJson = TournamentResultsHelper.SerializeFiles(request.ResultsFiles);
        tournament.MediaFilesJson = MediaFilesHelper.Serialize(request.MediaFiles);
        // When MediaFiles is given, the first image and video in it replace the image and video
        // URLs, falling back to the request's ImageUrl and VideoUrl. When MediaFiles is null, the
        // values set by the caller stay.
        if (request.MediaFiles is not null)
        {
            tournament.ImageUrl = MediaFilesHelper.FirstImageUrl(request.MediaFiles) ?? request.ImageUrl;
            tournament.VideoUrl = MediaFilesHelper.FirstVideoUrl(request.MediaFiles) ?? request.VideoUrl;
        }
    }

    /// <summary>
    /// Applies the same rules for the update request type. A change to either overload has to be
    /// repeated in the other to keep create and update consistent.
    /// </summary>
    private static void ApplyDetails(Tournament tournament, UpdateTournamentRequest request)
    {
        tournament.TournamentType = request.TournamentType;
        tournament.Category = request.Category;
        tournament.MaxParticipants = request.MaxParticipants > 0 ? request.MaxParticipants : 16;
        tournament.CurrentParticipants = Math.Max(0, request.CurrentParticipants);
        tournament.RegistrationFee = request.RegistrationFee;
        tournament.Currency = string.IsNullOrWhiteSpace(request.Currency) ? "EGP" : request.Currency;
        tournament.Prizes = request.Prizes;
        tournament.PredictionPrizes = request.PredictionPrizes;
        tournament.PredictionClosesAt = request.PredictionClosesAt;
        tournament.PredictionCategoriesJson = PredictionCategoriesHelper.Serialize(request.PredictionCategories);
        tournament.FormatRules = request.FormatRules;
        tournament.RegistrationInfo = request.RegistrationInfo;
        tournament.ExtrasJson = TournamentExtrasHelper.Serialize(request.Extras);
        tournament.ShowJoinButton = request.ShowJoinButton;
        tournament.ShowSubscribersButton = request.ShowSubscribersButton;
        tournament.ResultsText = request.ResultsText?.Trim() ?? string.Empty;
        tournament.ResultsFilesJson = TournamentResultsHelper.SerializeFiles(request.ResultsFiles);
        tournament.MediaFilesJson = MediaFilesHelper.Serialize(request.MediaFiles);
        if (request.MediaFiles is not null)
        {
            tournament.ImageUrl = MediaFilesHelper.FirstImageUrl(request.MediaFiles) ?? request.ImageUrl;
            tournament.VideoUrl = MediaFilesHelper.FirstVideoUrl(request.MediaFiles) ?? request.VideoUrl;
        }
    }

    /// <summary>
    /// Only tournaments that still need a translation are translated, and they are saved once at
    /// the end. The entities must be tracked by db for that save to persist the translations.
    /// </summary>
    private async Task EnsureTournamentTranslationsAsync(IEnumerable<Tournament> tournaments)
    {
        var dirty = false;
        foreach (var tournament in tournaments.Where(ContentTranslationExtensions.NeedsTournamentTranslation))
        {
            await translator.TranslateTournamentAsync(tournament);
            dirty = true;
        }

        if (dirty)
            await db.SaveChangesAsync();
    }
}
