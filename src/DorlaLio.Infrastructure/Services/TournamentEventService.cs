/*
 * Manages the per-tournament list of draw events: listing, creating, updating, deleting, and
 * generating them from the tournament's categories or a fixed default set. Every write path except
 * the listing first asks OrganizerAuthorization whether the caller may access the tournament.
 * Seeding and syncing start from the tournament's Category and CategoryEn text. That text becomes
 * age-category rows, and those rows become events. When the text yields no categories, seeding
 * falls back to DefaultEvents instead. The static helpers take an AppDbContext directly. The
 * private instance overloads forward the injected context to them, so the same logic can run from
 * outside this service.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;

namespace DorlaLio.Infrastructure.Services;

/// <summary>
/// Holds no state besides the injected context, so every call reads its data fresh from the
/// database.
/// </summary>
public class TournamentEventService(AppDbContext db) : ITournamentEventService
{
    /// <summary>
    /// Five Arabic/English name pairs used only when a tournament has no events and no parsable
    /// category text; each pair's array index becomes its SortOrder, giving 0 to 4.
    /// </summary>
    public static readonly (string Category, string CategoryEn)[] DefaultEvents =
    [
        ("فردى سيدات", "Women's Singles"),
        ("فردى رجال مفتوح", "Men's Open Singles"),
        ("فردى متوسط A", "Intermediate A Singles"),
        ("فردى متوسط B", "Intermediate B Singles"),
        ("فردى متوسط B فوق ٥٠", "Intermediate B 50+ Singles")
    ];

    public async Task<ApiResponse<IEnumerable<TournamentEventDto>>> GetEventsAsync(Guid tournamentId)
    {
        // Checking existence first lets callers tell a missing tournament apart from one with no
        // events, which would otherwise both produce an empty list.
        if (!await db.Tournaments.AnyAsync(t => t.Id == tournamentId))
            return ApiResponse<IEnumerable<TournamentEventDto>>.Fail("Tournament not found.");

        // CreatedAt breaks ties, because SortOrder is not unique: create and update accept any
        // caller-supplied value.
        var items = await db.TournamentEvents.AsNoTracking()
            .Where(e => e.TournamentId == tournamentId)
            .OrderBy(e => e.SortOrder)
            .ThenBy(e => e.CreatedAt)
            .Select(e => ToDto(e))
            .ToListAsync();

        return ApiResponse<IEnumerable<TournamentEventDto>>.Ok(items);
    }

    public async Task<ApiResponse<TournamentEventDto>> CreateEventAsync(
        Guid tournamentId, CreateTournamentEventRequest request, string userId, string userRole)
    {
        // Access is checked before existence, so a caller denied access gets "Access denied." even
        // for a tournament id that does not exist.
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(db, tournamentId, userId, userRole))
            return ApiResponse<TournamentEventDto>.Fail("Access denied.");

        if (!await db.Tournaments.AnyAsync(t => t.Id == tournamentId))
            return ApiResponse<TournamentEventDto>.Fail("Tournament not found.");

        var name = request.Name.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return ApiResponse<TournamentEventDto>.Fail("Event name is required.");

        // Casting to int? makes MaxAsync return null rather than throw on an empty set; the ?? -1
        // then makes the first event's SortOrder 0. With existing orders 0, 1 and 4, a new event
        // gets 5.
        var maxOrder = await db.TournamentEvents
            .Where(e => e.TournamentId == tournamentId)
            .Select(e => (int?)e.SortOrder)
            .MaxAsync() ?? -1;

        var entity = new TournamentEvent
        {
            Id = Guid.NewGuid(),
            TournamentId = tournamentId,
            Name = name,
            NameEn = string.IsNullOrWhiteSpace(request.NameEn)
                ? string.Empty
                : request.NameEn.Trim(),
            SortOrder = request.SortOrder ?? maxOrder + 1,
            CreatedAt = DateTime.UtcNow
        };

        db.TournamentEvents.Add(entity);
        await db.SaveChangesAsync();

        return ApiResponse<TournamentEventDto>.Ok(ToDto(entity), "Event created.");
    }

    public async Task<ApiResponse<TournamentEventDto>> UpdateEventAsync(
        Guid tournamentId, Guid eventId, UpdateTournamentEventRequest request, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(db, tournamentId, userId, userRole))
            return ApiResponse<TournamentEventDto>.Fail("Access denied.");

        // Matching on both ids means an event that belongs to another tournament is reported as
        // not found rather than edited.
        var entity = await db.TournamentEvents
            .FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
        if (entity is null)
            return ApiResponse<TournamentEventDto>.Fail("Event not found.");

        var name = request.Name.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return ApiResponse<TournamentEventDto>.Fail("Event name is required.");

        entity.Name = name;
        // A blank English name clears the stored value to an empty string instead of keeping the
        // old one, so callers must resend it on every update.
        entity.NameEn = string.IsNullOrWhiteSpace(request.NameEn)
            ? string.Empty
            : request.NameEn.Trim();
        entity.SortOrder = request.SortOrder;

        await db.SaveChangesAsync();
        return ApiResponse<TournamentEventDto>.Ok(ToDto(entity), "Event updated.");
    }

    public async Task<ApiResponse<bool>> DeleteEventAsync(
        Guid tournamentId, Guid eventId, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(db, tournamentId, userId, userRole))
            return ApiResponse<bool>.Fail("Access denied.");

        var entity = await db.TournamentEvents
            .FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
        if (entity is null)
            return ApiResponse<bool>.Fail("Event not found.");

        // An event referenced by any match cannot be removed here; the failure message tells the
        // user to delete the draw first.
        var hasMatches = await db.Matches.AnyAsync(m => m.EventId == eventId);
        if (hasMatches)
            return ApiResponse<bool>.Fail("لا يمكن حذف مسابقة عليها مباريات. احذف القرعة أولاً.");

        db.TournamentEvents.Remove(entity);
        await db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true, "Event deleted.");
    }

    /// <summary>
    /// Uses tournament categories when present; otherwise legacy defaults.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<TournamentEventDto>>> SeedDefaultEventsAsync(
        Guid tournamentId, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(db, tournamentId, userId, userRole))
            return ApiResponse<IEnumerable<TournamentEventDto>>.Fail("Access denied.");

        if (!await db.Tournaments.AnyAsync(t => t.Id == tournamentId))
            return ApiResponse<IEnumerable<TournamentEventDto>>.Fail("Tournament not found.");

        var rawCategory = await db.Tournaments.AsNoTracking()
            .Where(t => t.Id == tournamentId)
            .Select(t => t.Category)
            .FirstOrDefaultAsync();

        // The category text is parsed here only to pick a branch. The chosen path parses it again
        // and may create age-category rows along the way.
        if (!string.IsNullOrWhiteSpace(rawCategory)
            && CompetitionCategories.Parse(rawCategory).Count > 0)
        {
            await SyncEventsFromCategoriesInternalAsync(tournamentId);
        }
        else
        {
            await EnsureDefaultEventsAsync(tournamentId);
        }

        // Re-reading through GetEventsAsync returns the full ordered list, including events that
        // existed before seeding.
        return await GetEventsAsync(tournamentId);
    }

    /// <summary>
    /// Rebuild draw events from the tournament age category list.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<TournamentEventDto>>> SyncEventsFromCategoriesAsync(
        Guid tournamentId, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(db, tournamentId, userId, userRole))
            return ApiResponse<IEnumerable<TournamentEventDto>>.Fail("Access denied.");

        if (!await db.Tournaments.AnyAsync(t => t.Id == tournamentId))
            return ApiResponse<IEnumerable<TournamentEventDto>>.Fail("Tournament not found.");

        var synced = await SyncEventsFromCategoriesInternalAsync(tournamentId);
        // A negative count means no categories were available. Zero is still success, for example
        // when every event already matched.
        if (synced < 0)
            return ApiResponse<IEnumerable<TournamentEventDto>>.Fail("أضف الفئات العمرية أولاً، أو اختر فئات البطولة.");

        return await GetEventsAsync(tournamentId);
    }

    /// <summary>
    /// If no age categories exist yet, create them once from tournament.Category (split by /).
    /// </summary>
    public static async Task<bool> EnsureAgeCategoriesFromTournamentAsync(
        AppDbContext db, Guid tournamentId)
    {
        var tournament = await db.Tournaments.AsNoTracking()
            .Where(t => t.Id == tournamentId)
            .Select(t => new { t.Category, t.CategoryEn })
            .FirstOrDefaultAsync();

        if (tournament is null)
            return false;

        var arNames = CompetitionCategories.Parse(tournament.Category);
        if (arNames.Count == 0)
            return false;

        var enNames = CompetitionCategories.Parse(tournament.CategoryEn);
        var existing = await db.TournamentAgeCategories
            .Where(c => c.TournamentId == tournamentId)
            .ToListAsync();

        // The method fills an empty table only once: any existing row, even one unrelated to the
        // current text, stops it. The result is false when nothing was added.
        if (existing.Count > 0)
            return false;

        var sortOrder = 0;
        var added = false;
        for (var i = 0; i < arNames.Count; i++)
        {
            var name = arNames[i];
            // Because each new row is appended to existing, this check skips duplicate names
            // within the parsed list itself. A skipped duplicate consumes no SortOrder.
            if (existing.Any(c => CompetitionCategories.NamesMatch(c.Name, name)))
                continue;

            // English name priority: the known translation, then the CategoryEn entry at the same
            // position, then the Arabic name itself.
            var nameEn = CompetitionCategories.ResolveEnglish(name)
                ?? (i < enNames.Count ? enNames[i] : name);

            var row = new TournamentAgeCategory
            {
                Id = Guid.NewGuid(),
                TournamentId = tournamentId,
                Name = name,
                NameEn = nameEn,
                SortOrder = ++sortOrder
            };
            db.TournamentAgeCategories.Add(row);
            existing.Add(row);
            added = true;
        }

        if (added)
            await db.SaveChangesAsync();

        return added;
    }

    public static async Task<int> SyncEventsFromCategoriesInternalAsync(AppDbContext db, Guid tournamentId)
    {
        // Age categories are created first, so that when the text parses, the full sync below runs
        // against those rows.
        await EnsureAgeCategoriesFromTournamentAsync(db, tournamentId);

        var categories = await db.TournamentAgeCategories
            .AsNoTracking()
            .Where(c => c.TournamentId == tournamentId)
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .ToListAsync();

        if (categories.Count > 0)
        {
            // The returned count covers only newly created events; renamed, reordered or removed
            // events are not counted.
            return await SyncEventsFromAgeCategoriesAsync(db, tournamentId, categories);
        }

        var tournament = await db.Tournaments.AsNoTracking()
            .Where(t => t.Id == tournamentId)
            .Select(t => new { t.Category, t.CategoryEn })
            .FirstOrDefaultAsync();

        if (tournament is null)
            return -1;

        var arNames = CompetitionCategories.Parse(tournament.Category);
        if (arNames.Count == 0)
            return -1;

        var enNames = CompetitionCategories.Parse(tournament.CategoryEn);
        var existingEvents = await db.TournamentEvents
            .Where(e => e.TournamentId == tournamentId)
            .ToListAsync();
        // New events are appended after the current highest SortOrder, or from 0 when there are
        // none.
        var existingMax = existingEvents.Count == 0 ? -1 : existingEvents.Max(e => e.SortOrder);

        var now = DateTime.UtcNow;
        var added = 0;

        for (var i = 0; i < arNames.Count; i++)
        {
            var ar = arNames[i];
            var exists = existingEvents.Any(e => CompetitionCategories.NamesMatch(e.Name, ar));
            if (exists)
                continue;

            // Unlike the age-category path, a missing English name falls back to an empty string
            // here, not to the Arabic name.
            var en = CompetitionCategories.ResolveEnglish(ar)
                ?? (i < enNames.Count ? enNames[i] : string.Empty);

            db.TournamentEvents.Add(new TournamentEvent
            {
                Id = Guid.NewGuid(),
                TournamentId = tournamentId,
                Name = ar,
                NameEn = en,
                SortOrder = ++existingMax,
                CreatedAt = now
            });
            added++;
        }

        if (added > 0)
            await db.SaveChangesAsync();

        return added;
    }

    /// <summary>
    /// Create one draw event per age category. Updates metadata for existing rows;
    /// removes events that are no longer in the list (only if they have no matches).
    /// </summary>
    private static async Task<int> SyncEventsFromAgeCategoriesAsync(
        AppDbContext db, Guid tournamentId, List<TournamentAgeCategory> ageCategories)
    {
        var existingEvents = await db.TournamentEvents
            .Where(e => e.TournamentId == tournamentId)
            .ToListAsync();

        var now = DateTime.UtcNow;
        var added = 0;
        var usedEventIds = new HashSet<Guid>();

        for (var i = 0; i < ageCategories.Count; i++)
        {
            var cat = ageCategories[i];
            var name = cat.Name.Trim();
            // usedEventIds ensures each existing event is claimed by at most one category. If two
            // categories match the same event, the second one gets a new event.
            TournamentEvent? ev = existingEvents.FirstOrDefault(e =>
                !usedEventIds.Contains(e.Id) &&
                CompetitionCategories.NamesMatch(e.Name, name));

            if (ev is null)
            {
                ev = new TournamentEvent
                {
                    Id = Guid.NewGuid(),
                    TournamentId = tournamentId,
                    CreatedAt = now
                };
                db.TournamentEvents.Add(ev);
                // The new event joins existingEvents and, below, usedEventIds, so it is never
                // treated as stale.
                existingEvents.Add(ev);
                added++;
            }

            // Existing events are overwritten with the category's trimmed name, its English name,
            // and its SortOrder, so the category list fully controls the events' metadata.
            ev.Name = name;
            ev.NameEn = string.IsNullOrWhiteSpace(cat.NameEn)
                ? string.Empty
                : cat.NameEn.Trim();
            ev.SortOrder = cat.SortOrder;

            usedEventIds.Add(ev.Id);
        }

        // Stale events are those no category claimed in the loop above.
        var stale = existingEvents.Where(e => !usedEventIds.Contains(e.Id)).ToList();
        if (stale.Count > 0)
        {
            var staleIds = stale.Select(e => e.Id).ToList();
            // Stale events referenced by a match are kept. Only unreferenced ones are removed, so
            // matches never lose their event.
            var blocked = await db.Matches.AsNoTracking()
                .Where(m => m.EventId != null && staleIds.Contains(m.EventId.Value))
                .Select(m => m.EventId!.Value)
                .Distinct()
                .ToListAsync();

            var removableStale = stale.Where(e => !blocked.Contains(e.Id)).ToList();
            if (removableStale.Count > 0)
                db.TournamentEvents.RemoveRange(removableStale);
        }

        // A single save commits the additions, updates and removals together.
        await db.SaveChangesAsync();
        return added;
    }

    /// <summary>
    /// Forwards to the static version using the injected context.
    /// </summary>
    private async Task<int> SyncEventsFromCategoriesInternalAsync(Guid tournamentId)
        => await SyncEventsFromCategoriesInternalAsync(db, tournamentId);

    public static async Task EnsureDefaultEventsAsync(AppDbContext db, Guid tournamentId)
    {
        // This seeding applies only when the tournament has no events at all. A single existing
        // event prevents any defaults from being added.
        var hasEvents = await db.TournamentEvents.CountAsync(e => e.TournamentId == tournamentId) > 0;
        if (hasEvents)
            return;

        // All default events share one CreatedAt, so their order comes from SortOrder alone.
        var now = DateTime.UtcNow;
        for (var i = 0; i < DefaultEvents.Length; i++)
        {
            var (ar, en) = DefaultEvents[i];
            db.TournamentEvents.Add(new TournamentEvent
            {
                Id = Guid.NewGuid(),
                TournamentId = tournamentId,
                Name = ar,
                NameEn = en,
                SortOrder = i,
                CreatedAt = now
            });
        }

        await db.SaveChangesAsync();
    }

    private async Task EnsureDefaultEventsAsync(Guid tournamentId)
        => await EnsureDefaultEventsAsync(db, tournamentId);

    /// <summary>
    /// A plain field copy. It is used both in the list query's projection and for entities just
    /// saved.
    /// </summary>
    private static TournamentEventDto ToDto(TournamentEvent e) => new()
    {
        Id = e.Id,
        TournamentId = e.TournamentId,
        Name = e.Name,
        NameEn = e.NameEn,
        SortOrder = e.SortOrder,
        CreatedAt = e.CreatedAt
    };
}
