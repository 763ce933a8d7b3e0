/*
 * Returns one page of matches for the given filters. Paging inputs are clamped first, and the
 * filters are added to a single query. The query is counted once for the total, then ordered by
 * scheduled time and paged. The page's matches are mapped to DTOs with a player-name map, and the
 * DTOs are then enriched with avatars and doubles team names before being wrapped as a successful
 * paged response.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Mapping;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    public async Task<ApiResponse<PagedResult<MatchDto>>> GetListAsync(
        Guid? tournamentId, Guid? eventId, MatchStatus? status, int page, int pageSize,
        MatchStatus? excludeStatus, string? search = null, DateTime? fromDate = null, DateTime? toDate = null)
    {
        page = Math.Max(1, page);
        // Page values below 1 become 1, and page size is held to 1–200, so a request for 500 gets
        // 200 and one for 0 gets 1.
        pageSize = Math.Clamp(pageSize, 1, 200);

        var query = _db.Matches.IncludeDetails();
        if (tournamentId.HasValue)
            query = query.Where(m => m.TournamentId == tournamentId.Value);
        if (eventId.HasValue)
            query = query.Where(m => m.EventId == eventId.Value);

        /// Unless a single tournament is requested, exclude disabled and deleted
        /// tournaments, external prediction tournaments and dummy/TBD filler
        /// matches (scheduled at 00:00).
        if (!tournamentId.HasValue) {
            query = query.Where(m => m.Tournament.Status != TournamentStatus.Draft
                                     && m.Tournament.Status != TournamentStatus.Cancelled
                                     && !m.Tournament.IsExternalPrediction);
            // Only a time of exactly 00:00:00 is dropped; a match at 00:00:01 still passes.
            query = query.Where(m => m.ScheduledAt.TimeOfDay > TimeSpan.Zero);
        }

        /// Knockout matches with zero players yet are TBD bracket placeholders;
        /// hide them.
        query = query.Where(m => m.DrawStage != "knockout" || m.Players.Any());

        if (status.HasValue)
            query = query.Where(m => m.Status == status.Value);
        // If status and excludeStatus hold the same value, the two filters together return
        // nothing.
        if (excludeStatus.HasValue)
            query = query.Where(m => m.Status != excludeStatus.Value);

        // Search term — match against tournament name, court name, or player's name
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Whitespace-only search text never reaches here, so the trimmed term is never empty.
            var term = search.Trim();
            query = query.Where(m =>
                m.Tournament.Name.Contains(term) ||
                (m.Court != null && m.Court.Name.Contains(term)) ||
                m.Players.Any(p => _db.Users.Any(u =>
                    u.Id == p.PlayerProfile.UserId && u.FullName.Contains(term))));
        }

        // Date-range filter — UTC boundaries (see DateRangeFilter).
        var (fromUtc, toExclusive) = DorlaLio.Infrastructure.Helpers.DateRangeFilter.Normalize(fromDate, toDate);
        if (fromUtc.HasValue)
            query = query.Where(m => m.ScheduledAt >= fromUtc.Value);
        if (toExclusive.HasValue)
            query = query.Where(m => m.ScheduledAt < toExclusive.Value);

        // Counting before Skip/Take makes TotalCount cover every filtered match, not just this
        // page.
        var totalCount = await query.CountAsync();

        // Page 3 with size 20 skips 40 rows and takes the next 20.
        var matches = await query
            .OrderBy(m => m.ScheduledAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // The name map is built from this page's matches only, so the mapping needs no other rows.
        var names = await BuildPlayerNameMapAsync(matches);
        var dtos = matches.Select(m => m.ToDto(names)).ToList();
        // Avatars and team names are set on the DTOs after mapping, so ToDto must run first.
        await EnrichMatchPlayerAvatarsAsync(dtos);
        await ApplyDoublesTeamNamesForMatchesAsync(dtos);
        var result = new PagedResult<MatchDto>
        {
            Items = dtos,
            TotalCount = totalCount,
            Page = page,
            PageSize = pageSize
        };

        return ApiResponse<PagedResult<MatchDto>>.Ok(result);
    }
}
