/*
 * Serves player profiles: a paged, searchable listing, lookups by profile id or by owning user id,
 * creation and owner-or-admin updates, and a leaderboard built from prediction points. Profile
 * rows come from the EF context and display names from the identity user store. Each DTO built by
 * ToDto is then filled in place by private helpers: win/loss counts, match history with opponent
 * names for single-profile reads, and follow flags for the calling user. Because these helpers
 * mutate the DTOs they receive, they must run after mapping and before the response is built.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Players;
using DorlaLio.Application.Interfaces;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

public class PlayerService : IPlayerService
{
    private readonly AppDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IContentDisplayService _displayService;

    public PlayerService(AppDbContext db, UserManager<ApplicationUser> userManager, IContentDisplayService displayService)
    {
        _db = db;
        _userManager = userManager;
        _displayService = displayService;
    }

    public async Task<ApiResponse<PagedResult<PlayerProfileDto>>> GetPlayersAsync(
        int page, int pageSize, string? userId = null, string? search = null)
    {
        // A page below 1 becomes 1, and the page size is forced into 1..500, so 0 becomes 1 and
        // 1000 becomes 500.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 500);

        // Profiles whose account email ends with the guest suffix are dropped, while profiles with
        // no matching user row stay in the list.
        var baseQuery = _db.PlayerProfiles.Where(p =>
            !_db.Users.Any(u => u.Id == p.UserId && u.Email != null && u.Email.EndsWith("@guest.welmera.local")));

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term gets the same Arabic letter folding that the Replace chains below apply
            // inside the query to both name columns, so variant letter forms on either side still
            // match. The English name is searched without folding.
            var q = NormalizeArabicSearch(search.Trim());
            baseQuery = baseQuery.Where(p =>
                (p.FullNameAr ?? "")
                    .Replace("أ", "ا")
                    .Replace("إ", "ا")
                    .Replace("آ", "ا")
                    .Replace("ٱ", "ا")
                    .Replace("ى", "ي")
                    .Replace("ة", "ه")
                    .Replace("ؤ", "و")
                    .Replace("ئ", "ي")
                    .Contains(q) ||
                (p.FullNameEn != null && p.FullNameEn.Contains(q)) ||
                _db.Users.Any(u =>
                    u.Id == p.UserId &&
                    u.FullName != null &&
                    u.FullName
                        .Replace("أ", "ا")
                        .Replace("إ", "ا")
                        .Replace("آ", "ا")
                        .Replace("ٱ", "ا")
                        .Replace("ى", "ي")
                        .Replace("ة", "ه")
                        .Replace("ؤ", "و")
                        .Replace("ئ", "ي")
                        .Contains(q)));
        }

        // The total counts the filtered rows before paging, so it reflects every match and not
        // only this page.
        var total = await baseQuery.CountAsync();
        var displaySettings = await _displayService.GetSettingsAsync();
        // The sort mode comes from display settings, and paging skips (page - 1) * pageSize rows,
        // so page 3 with size 20 skips 40.
        var items = await DisplayOrderHelper.ApplyPlayerSort(baseQuery, displaySettings.PlayersSortMode)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // Names for the whole page are fetched in one query, and a user missing from the
        // dictionary gives ToDto a null name.
        var userIds = items.Select(p => p.UserId).ToList();
        var users = await _userManager.Users
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName);

        var dtos = items.Select(p => p.ToDto(users.GetValueOrDefault(p.UserId))).ToList();
        // Both helpers change the DTOs in place, and ApplyFollowingAsync does nothing when no
        // userId is given.
        await ApplyRecordStatsAsync(dtos);

        await ApplyFollowingAsync(dtos, userId);

        return ApiResponse<PagedResult<PlayerProfileDto>>.Ok(new PagedResult<PlayerProfileDto>
        {
            Items = dtos,
            TotalCount = total,
            Page = page,
            PageSize = pageSize,
        });
    }

    public async Task<ApiResponse<PlayerProfileDto>> GetPlayerByIdAsync(Guid id, string? userId = null)
    {
        // FindAsync looks the profile up by primary key.
        var profile = await _db.PlayerProfiles.FindAsync(id);
        if (profile is null) return ApiResponse<PlayerProfileDto>.Fail("Player not found.");

        var user = await _userManager.FindByIdAsync(profile.UserId);
        var dto = profile.ToDto(user?.FullName);
        // The single-element lists let the shared list-based helpers run for one DTO, and only
        // single-profile reads load match history.
        await ApplyRecordStatsAsync([dto]);
        await ApplyMatchHistoryAsync(dto);
        await ApplyFollowingAsync([dto], userId);
        return ApiResponse<PlayerProfileDto>.Ok(dto);
    }

    public async Task<ApiResponse<PlayerProfileDto>> GetPlayerByUserIdAsync(string userId)
    {
        // The profile is found by owning user, and unlike the id lookup this path does not set
        // IsFollowing.
        var profile = await _db.PlayerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
        if (profile is null) return ApiResponse<PlayerProfileDto>.Fail("Player profile not found.");

        var user = await _userManager.FindByIdAsync(userId);
        var dto = profile.ToDto(user?.FullName);
        await ApplyRecordStatsAsync([dto]);
        await ApplyMatchHistoryAsync(dto);
        return ApiResponse<PlayerProfileDto>.Ok(dto);
    }

    public async Task<ApiResponse<PlayerProfileDto>> CreateProfileAsync(
        CreatePlayerProfileRequest request, string userId)
    {
        // Each user can own only one profile, and this check runs before any insert.
        if (await _db.PlayerProfiles.AnyAsync(p => p.UserId == userId))
            return ApiResponse<PlayerProfileDto>.Fail("Player profile already exists.");

        // Only the request fields and audit data are set, and both FullNameAr and FullNameEn are
        // left unset here.
        var profile = new DorlaLio.Domain.Entities.PlayerProfile
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            Ranking = request.Ranking,
            Country = request.Country,
            Bio = request.Bio,
            DateOfBirth = request.DateOfBirth,
            Gender = request.Gender,
            AvatarUrl = request.AvatarUrl,
            CreatedAt = DateTime.UtcNow,
        };

        _db.PlayerProfiles.Add(profile);
        await _db.SaveChangesAsync();

        var user = await _userManager.FindByIdAsync(userId);
        return ApiResponse<PlayerProfileDto>.Ok(profile.ToDto(user?.FullName), "Player profile created.");
    }

    public async Task<ApiResponse<PlayerProfileDto>> UpdateProfileAsync(
        Guid id, UpdatePlayerProfileRequest request, string userId, string userRole)
    {
        var profile = await _db.PlayerProfiles.FindAsync(id);
        if (profile is null) return ApiResponse<PlayerProfileDto>.Fail("Player not found.");

        // Only the profile's owner or an admin role may update it.
        if (profile.UserId != userId && !OrganizerAuthorization.IsAdmin(userRole))
            return ApiResponse<PlayerProfileDto>.Fail("Access denied.");

        // All six fields are replaced from the request rather than merged.
        profile.Ranking = request.Ranking;
        profile.Country = request.Country;
        profile.Bio = request.Bio;
        profile.DateOfBirth = request.DateOfBirth;
        profile.Gender = request.Gender;
        profile.AvatarUrl = request.AvatarUrl;

        await _db.SaveChangesAsync();

        // The returned name is the profile owner's, not the caller's, since an admin may be
        // editing someone else's profile.
        var user = await _userManager.FindByIdAsync(profile.UserId);
        return ApiResponse<PlayerProfileDto>.Ok(profile.ToDto(user?.FullName), "Player profile updated.");
    }

    public async Task<ApiResponse<PagedResult<LeaderboardEntryDto>>> GetLeaderboardAsync(
        int page = 1,
        int pageSize = 20)
    {
        page = Math.Max(1, page);
        // The leaderboard page size is capped at 100, lower than the player listing cap.
        pageSize = Math.Clamp(pageSize, 1, 100);

        // Only predictions with points assigned are counted, and they are grouped into one row per
        // user. A prediction counts as correct only when it earned more than zero points, so a
        // scored zero adds to the total but not to the correct count.
        var raw = _db.Predictions
            .Where(p => p.PointsEarned.HasValue)
            .GroupBy(p => p.UserId)
            .Select(g => new
            {
                UserId = g.Key,
                TotalPoints = g.Sum(p => p.PointsEarned ?? 0),
                CorrectPredictions = g.Count(p => p.PointsEarned > 0),
                TotalPredictions = g.Count(),
            });

        // Equal point totals are ordered by correct count, and rows tied on both have no fixed
        // order.
        var sorted = raw
            .OrderByDescending(x => x.TotalPoints)
            .ThenByDescending(x => x.CorrectPredictions);

        // The count is over grouped rows, so it equals the number of users with scored
        // predictions.
        var total = await sorted.CountAsync();
        var items = await sorted
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        var userIds = items.Select(l => l.UserId).ToList();
        var users = await _userManager.Users
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName);

        // When a user's name is missing, the entry falls back to showing the raw user id.
        var entries = items.Select(l => new LeaderboardEntryDto
        {
            UserId = l.UserId,
            FullName = users.GetValueOrDefault(l.UserId) ?? l.UserId,
            TotalPoints = l.TotalPoints,
            CorrectPredictions = l.CorrectPredictions,
            TotalPredictions = l.TotalPredictions,
        });

        return ApiResponse<PagedResult<LeaderboardEntryDto>>.Ok(new PagedResult<LeaderboardEntryDto>
        {
            Items = entries,
            TotalCount = total,
            Page = page,
            PageSize = pageSize,
        });
    }

    /// <summary>
    /// Marks each DTO as followed when the user has a Player favorite whose entity id equals the
    /// profile id, using one query for the whole list.
    /// </summary>
    private async Task ApplyFollowingAsync(IList<PlayerProfileDto> dtos, string? userId)
    {
        if (dtos.Count == 0 || string.IsNullOrWhiteSpace(userId)) return;
        var ids = dtos.Select(d => d.Id).ToList();
        var followed = (await _db.UserFavorites
            .AsNoTracking()
            .Where(f => f.UserId == userId && f.EntityType == Domain.Enums.FavoriteEntityType.Player && ids.Contains(f.EntityId))
            .Select(f => f.EntityId)
            .ToListAsync())
            .ToHashSet();
        // Every DTO gets an explicit true or false, so values left over from mapping are
        // overwritten.
        foreach (var d in dtos) d.IsFollowing = followed.Contains(d.Id);
    }

    /// <summary>W-L from finished matches with a recorded winner.</summary>
    private async Task ApplyRecordStatsAsync(IList<PlayerProfileDto> dtos)
    {
        if (dtos.Count == 0) return;
        var ids = dtos.Select(d => d.Id).ToList();
        // Each row is one participation in a completed match that has a recorded winner, and Won
        // compares that winner to this participant.
        var rows = await _db.MatchPlayers
            .AsNoTracking()
            .Where(mp => ids.Contains(mp.PlayerProfileId)
                && mp.Match.Status == Domain.Enums.MatchStatus.Completed
                && mp.Match.Result != null
                && mp.Match.Result.WinnerPlayerProfileId != null)
            .Select(mp => new { mp.PlayerProfileId, Won = mp.Match.Result!.WinnerPlayerProfileId == mp.PlayerProfileId })
            .ToListAsync();

        // Rows are tallied per profile, so three rows with two Won values give 2 wins and 1 loss.
        var stats = rows.GroupBy(x => x.PlayerProfileId)
            .ToDictionary(g => g.Key, g => (Wins: g.Count(x => x.Won), Losses: g.Count(x => !x.Won)));

        foreach (var d in dtos)
        {
            // Profiles with no qualifying match keep whatever Wins and Losses ToDto produced.
            if (stats.TryGetValue(d.Id, out var s)) { d.Wins = s.Wins; d.Losses = s.Losses; }
        }
    }

    private async Task ApplyMatchHistoryAsync(PlayerProfileDto dto)
    {
        // Distinct match ids are gathered first, so the full matches can be loaded in a second
        // query with their navigations.
        var matchIds = await _db.MatchPlayers
            .AsNoTracking()
            .Where(mp => mp.PlayerProfileId == dto.Id)
            .Select(mp => mp.MatchId)
            .Distinct()
            .ToListAsync();

        if (matchIds.Count == 0) return;

        // Cancelled matches are excluded, and the includes load every navigation MapMatchSummary
        // reads, since AsNoTracking results are not lazily filled.
        var matches = await _db.Matches
            .AsNoTracking()
            .Include(m => m.Tournament)
            .Include(m => m.Event)
            .Include(m => m.Players)
            .Include(m => m.Result)
            .Where(m => matchIds.Contains(m.Id) && m.Status != Domain.Enums.MatchStatus.Cancelled)
            .ToListAsync();

        // Opponent ids from all matches are collected so their names come from a single query.
        var opponentIds = matches
            .SelectMany(m => m.Players)
            .Where(p => p.PlayerProfileId != dto.Id)
            .Select(p => p.PlayerProfileId)
            .Distinct()
            .ToList();

        var nameMap = await BuildPlayerNamesAsync(opponentIds);

        // Recent results keep only completed matches with a result, newest completion first with
        // the scheduled time as tie-break, up to 20. A completed match without a result appears in
        // neither list.
        dto.RecentResults = matches
            .Where(m => m.Status == Domain.Enums.MatchStatus.Completed && m.Result is not null)
            .OrderByDescending(m => m.Result!.CompletedAt)
            .ThenByDescending(m => m.ScheduledAt)
            .Take(20)
            .Select(m => MapMatchSummary(m, dto.Id, nameMap))
            .ToList();

        // Upcoming fixtures cover scheduled, in-progress and postponed matches, earliest first, up
        // to 15.
        dto.UpcomingFixtures = matches
            .Where(m => m.Status is Domain.Enums.MatchStatus.Scheduled
                or Domain.Enums.MatchStatus.InProgress
                or Domain.Enums.MatchStatus.Postponed)
            .OrderBy(m => m.ScheduledAt)
            .Take(15)
            .Select(m => MapMatchSummary(m, dto.Id, nameMap))
            .ToList();
    }

    private static PlayerMatchSummaryDto MapMatchSummary(
        Domain.Entities.Match match,
        Guid playerId,
        IReadOnlyDictionary<Guid, string> names)
    {
        // The first participant who is not this player counts as the opponent, and no opponent
        // gives a dash as the name.
        var opponent = match.Players.FirstOrDefault(p => p.PlayerProfileId != playerId);
        // Won is null when there is no result or no recorded winner, otherwise it tells whether
        // the winner is this player.
        var won = match.Result?.WinnerPlayerProfileId is { } wid ? wid == playerId : (bool?)null;
        return new PlayerMatchSummaryDto
        {
            MatchId = match.Id,
            TournamentId = match.TournamentId,
            TournamentName = match.Tournament?.Name ?? string.Empty,
            EventName = string.IsNullOrWhiteSpace(match.Event?.Name) ? null : match.Event!.Name,
            Round = match.Round,
            OpponentPlayerProfileId = opponent?.PlayerProfileId,
            OpponentName = opponent is null ? "—" : names.GetValueOrDefault(opponent.PlayerProfileId) ?? "خصم",
            Won = won,
            Score = match.Result?.Score ?? string.Empty,
            Status = match.Status.ToString(),
            ScheduledAt = match.ScheduledAt,
        };
    }

    /// <summary>
    /// Profiles are inner-joined to users, so a profile without a user row is left out of the map
    /// and MapMatchSummary falls back to its Arabic label.
    /// </summary>
    private async Task<Dictionary<Guid, string>> BuildPlayerNamesAsync(List<Guid> profileIds)
    {
        // An empty id list returns an empty map without querying.
        if (profileIds.Count == 0) return new Dictionary<Guid, string>();

        var rows = await _db.PlayerProfiles
            .AsNoTracking()
            .Join(
                _db.Users.AsNoTracking(),
                p => p.UserId,
                u => u.Id,
                (p, u) => new { p.Id, p.FullNameAr, p.FullNameEn, u.FullName })
            .Where(r => profileIds.Contains(r.Id))
            .ToListAsync();

        // English name comes first, then Arabic, then the account name, trimmed, with "Player"
        // used when all three are blank.
        return rows.ToDictionary(
            r => r.Id,
            r => FirstNonEmpty(r.FullNameEn, r.FullNameAr, r.FullName) ?? "Player");
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null when there is none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    /// <summary>
    /// Must fold the same letters as the Replace chains in GetPlayersAsync, or searches stop
    /// matching, and a null input becomes an empty string.
    /// </summary>
    private static string NormalizeArabicSearch(string value) =>
        (value ?? string.Empty)
            .Replace("أ", "ا")
            .Replace("إ", "ا")
            .Replace("آ", "ا")
            .Replace("ٱ", "ا")
            .Replace("ى", "ي")
            .Replace("ة", "ه")
            .Replace("ؤ", "و")
            .Replace("ئ", "ي");
}
