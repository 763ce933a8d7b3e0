/*
 * Generates and maintains tournament draws. GenerateDrawAsync checks organizer access and may
 * reset or replace an event's existing matches. It then resolves doubles teams, stores a seeding
 * recipe and preview seats, builds matches with the finals or bracket generator and saves them.
 * After saving, it completes first-round knockout byes, writes those walkover wins to the
 * leaderboard, removes the event subscriptions of players who left the draw and tries to build
 * knockout from groups before returning the listed draw. EnrollDrawPlayersAsync resolves request
 * players and partners to profile ids and ensures they have draw subscriptions.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    /// <summary>
    /// Every step uses this one context. Several steps clear its change tracker, so entities loaded
    /// before a clear are detached, and the tournament is re-queried after each one.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly ILiveScoreNotifier _liveScoreNotifier;
    private readonly IPredictionService _predictionService;
    private readonly IFollowerNotifyService _followerNotify;
    private readonly UserManager<ApplicationUser> _userManager;

    /// <summary>
    /// Returns a failed response at the first failed check: access, tournament, competition, or the
    /// group-match guard. Otherwise it returns the listed draw. The finals path lists matches with
    /// a null event, and any generator warning is attached to a successful result.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<MatchDto>>> GenerateDrawAsync(Guid tournamentId, GenerateDrawRequest request, string userId, string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Access denied.");
        var t = await _db.Tournaments.FirstOrDefaultAsync(x => x.Id == tournamentId);
        if (t == null) return ApiResponse<IEnumerable<MatchDto>>.Fail("Tournament not found.");
        var isFinals = string.Equals(request.Type, "Finals", StringComparison.OrdinalIgnoreCase);
        var eventId = request.EventId;
        // Profile ids already drawn in this event are captured before anything is deleted or
        // regenerated. Pruning compares them with the new draw later, and reading them afterwards
        // would lose the players who were dropped.
        var previousEventId = eventId ?? t.ActiveEventId;
        var previousProfileIds = previousEventId != null
            ? await _db.Matches
                .Where(m => m.TournamentId == tournamentId && m.EventId == previousEventId)
                .SelectMany(m => m.Players)
                .Select(mp => mp.PlayerProfileId)
                .Distinct()
                .ToListAsync()
            : new List<Guid>();

        // A reset deletes category data and clears the tracker, so the tournament must be
        // reloaded. When no event was requested and no reset ran, the tournament's active event
        // becomes the target.
        if (eventId.HasValue && eventId != Guid.Empty && await OrganizerDataReset.ShouldResetBeforeDrawAsync(_db, eventId.Value, isFinals, request.ScheduleAllStages))
        {
            await OrganizerDataReset.ResetCategoryForDrawAsync(_db, eventId.Value, isFinals);
            _db.ChangeTracker.Clear();
            t = await _db.Tournaments.FirstOrDefaultAsync(x => x.Id == tournamentId);
            if (t == null) return ApiResponse<IEnumerable<MatchDto>>.Fail("Tournament not found.");
        }
        else if (t.ActiveEventId.HasValue && !request.EventId.HasValue)
            eventId = t.ActiveEventId;

        if (eventId.HasValue && request.ReplaceExisting)
        {
            var oldMatches = await _db.Matches
                .Include(m => m.Players)
                .Where(m => m.TournamentId == tournamentId && m.EventId == eventId)
                .ToListAsync();
            // Only the stage being regenerated is removed. A finals draw deletes finals matches,
            // and any other draw deletes all non-finals matches of the event, so the other stage
            // survives.
            var toRemove = isFinals
                ? oldMatches.Where(m => MatchStageHelper.IsFinalsMatch(m, t.EliminationFormat)).ToList()
                : oldMatches.Where(m => !MatchStageHelper.IsFinalsMatch(m, t.EliminationFormat)).ToList();
            if (toRemove.Count > 0)
            {
                _db.Matches.RemoveRange(toRemove);
                await _db.SaveChangesAsync();
                _db.ChangeTracker.Clear();
                t = await _db.Tournaments.FirstOrDefaultAsync(x => x.Id == tournamentId);
                if (t == null) return ApiResponse<IEnumerable<MatchDto>>.Fail("Tournament not found.");
            }
        }
        // An empty Guid is normalised to null, so every later check treats it as "no event".
        if (eventId == Guid.Empty || eventId == null)
            eventId = null;
        if (eventId != null)
        {
            var evExists = await _db.TournamentEvents.AnyAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
            if (!evExists) return ApiResponse<IEnumerable<MatchDto>>.Fail("Competition not found.");

            // A round-robin draw is refused once any group match exists. A knockout draw is
            // refused only once a group match has started.
            if (string.Equals(request.Type, "RoundRobin", StringComparison.OrdinalIgnoreCase))
            {
                if (await GroupMatchGuard.ExistsGroupMatchAsync(_db, eventId.Value))
                    return ApiResponse<IEnumerable<MatchDto>>.Fail(GroupMatchGuard.RegenerationBlockedMessage);
            }
            else if (string.Equals(request.Type, "Knockout", StringComparison.OrdinalIgnoreCase)
                && await GroupMatchGuard.HasStartedGroupMatchAsync(_db, eventId.Value))
            {
                return ApiResponse<IEnumerable<MatchDto>>.Fail(GroupMatchGuard.RegenerationBlockedMessage);
            }
        }

        if (eventId.HasValue)
        {
            var ev = await _db.TournamentEvents.AsNoTracking().FirstAsync(e => e.Id == eventId);
            // An event counts as doubles if either of its two names is recognised as doubles.
            var doublesEvent = CompetitionCategories.IsDoubles(ev.Name) || CompetitionCategories.IsDoubles(ev.NameEn);
            var snapshots = (request.Players ?? new List<DrawPlayerRequest>())
                .Select(x => new ManagedDrawPlayer(
                    x.PlayerProfileId,
                    x.GuestName,
                    x.ClubName,
                    x.PositionInClub,
                    x.PartnerPlayerProfileId,
                    x.PartnerGuestName))
                .ToList();
            if (doublesEvent)
            {
                var teams = new List<ManagedDrawPlayer>();
                foreach (var player in snapshots)
                {
                    // A request entry that already names both sides of a team, each as a profile
                    // id or a guest name, is used unchanged.
                    if (HasCompleteDrawTeam(player))
                    {
                        teams.Add(player);
                        continue;
                    }

                    // When the team is incomplete, the earliest registered pair (by RegisteredAt)
                    // is used. That is a pair with the player as side A or B, or, for a guest
                    // without a profile, one whose side-A guest name matches while a partner is
                    // given.
                    var registered = await _db.DoublesPairs
                        .AsNoTracking()
                        .Where(p => p.TournamentId == tournamentId &&
                            ((p.PlayerAId == player.PlayerProfileId.GetValueOrDefault() ||
                                p.PlayerBId == player.PlayerProfileId.GetValueOrDefault()) ||
                             (player.PlayerProfileId == null &&
                                p.GuestPlayerAName == player.GuestName &&
                                (player.PartnerPlayerProfileId != null || !string.IsNullOrWhiteSpace(player.PartnerGuestName)))))
                        .OrderBy(p => p.RegisteredAt)
                        .FirstOrDefaultAsync();
                    // An incomplete entry that has no registered pair is dropped from the doubles
                    // draw.
                    if (registered is null)
                        continue;
                    var registeredPartnerGuest = registered.PlayerBId == player.PlayerProfileId.GetValueOrDefault()
                        ? registered.GuestPlayerAName
                        : registered.GuestPlayerBName;
                    // The rebuilt team always takes side A as the main player and side B as the
                    // partner. A guest name is kept only where that side has no profile id.
                    teams.Add(new ManagedDrawPlayer(
                        registered.PlayerAId,
                        registered.PlayerAId == null ? registered.GuestPlayerAName : null,
                        null,
                        null,
                        registered.PlayerBId,
                        registered.PlayerBId == null ? registeredPartnerGuest : null));
                }

                snapshots = teams;
            }
            var asDraw = snapshots.Count == 0 ? null : snapshots;
            if (asDraw != null && asDraw.Count > 0)
            {
                // A non-empty roster updates the stored recipe first and stops on a validation
                // error. It then applies preview seats to the tournament and saves. The reload
                // falls back to the in-memory tournament if the query returns null.
                var error = ManagedDrawService.UpdateRecipe(t, eventId.Value, isFinals, request, asDraw);
                if (error != null)
                    return ApiResponse<IEnumerable<MatchDto>>.Fail(error);
                var previewDraw = ManagedDrawService.BuildPreviewSeats(t, eventId.Value, isFinals, asDraw, request, request.ScheduleAllStages);
                ManagedDrawService.ApplyToTournament(t, eventId.Value, isFinals, previewDraw);
                await _db.SaveChangesAsync();
                t = await _db.Tournaments.FirstOrDefaultAsync(x => x.Id == tournamentId) ?? t;
            }
            else if (ManagedDrawService.TryGetRecipe(t, eventId.Value, isFinals, out var recipe) && recipe != null)
            {
                // With no roster, the stored recipe's bye settings overwrite the request's, so the
                // generator below reuses the earlier bye configuration.
                request.UseByes = recipe.UseByes;
                request.NumberOfByes = recipe.NumberOfByes;
                request.ByeMode = recipe.ByeMode;
            }
        }
        // Both generators receive the request's original player list, not the resolved snapshots.
        // Only the bracket generator receives the event, stage scheduling and bye options.
        var (newMatches, drawWarning) = isFinals
            ? await FinalsDrawGenerator.BuildForTournamentAsync(_db, t, request.Type, request.Players ?? new(), request.ShuffleSeed)
            : await BracketGenerator.BuildForTournamentAsync(_db, t, request.Type, request.Players ?? new(), request.ShuffleSeed, eventId, request.ScheduleAllStages, request.UseByes, request.NumberOfByes, request.ByeMode);
        foreach (var match in newMatches)
        {
            if (isFinals)
                MatchStageHelper.ApplyFinalsMatchType(match, t.EliminationFormat);
            // Generated matches with no event are stamped with the target event so that later
            // event-scoped queries find them.
            if (eventId.HasValue && match.EventId == null)
                match.EventId = eventId;
            _db.Matches.Add(match);
        }

        await _db.SaveChangesAsync();
        // Byes are completed only after the new matches are saved, because that step queries the
        // database for them.
        if (eventId != null && !isFinals)
            await CompleteKnockoutByesAsync(tournamentId, eventId);

        // For an event, the kept players are re-read from the database, so the list includes
        // matches from the other stage and any bye changes. Without an event, only the newly
        // generated matches count.
        var keptIds = eventId != null
            ? await _db.Matches
                .Where(m => m.TournamentId == tournamentId && m.EventId == eventId)
                .SelectMany(m => m.Players)
                .Select(mp => mp.PlayerProfileId)
                .Distinct()
                .ToListAsync()
            : newMatches
                .SelectMany(m => m.Players)
                .Select(mp => mp.PlayerProfileId)
                .Distinct()
                .ToList();

        // Partner ids from the subscription map are passed only for non-finals draws, so on a
        // finals draw a partner who is not in the draw can lose their subscription.
        await PruneRemovedDrawSubscriptionsAsync(
            tournamentId,
            eventId,
            keptIds,
            isFinals ? null : TournamentManualService.ReadSubscriptionPartnerMap(t, eventId),
            previousProfileIds);
        if (eventId != null && !isFinals)
            await ReplaceSubscriptionPlayerAsync(tournamentId, eventId, Guid.Empty, Guid.Empty);
        // Building knockout from groups runs as a best-effort step whose failures are swallowed,
        // so the draw is still returned.
        await TryAutoBuildKnockoutFromGroupsAsync(tournamentId, eventId);

        var matches = await ListDrawAsync(tournamentId, isFinals ? null : eventId);
        if (drawWarning != null && matches.Success)
            return ApiResponse<IEnumerable<MatchDto>>.Ok(matches.Data!, drawWarning);
        return matches;
    }

    /// <summary>
    /// Matches are grouped by tournament, so subscription lookups for doubles partners use each
    /// match's own tournament.
    /// </summary>
    private async Task ApplyDoublesTeamNamesForMatchesAsync(List<MatchDto> dtos)
    {
        foreach (var group in dtos.GroupBy(d => d.TournamentId))
            await ApplyDoublesTeamNamesAsync(group.Key, group.ToList());
    }

    /// <summary>
    /// Each doubles DTO is replaced with a copy carrying team names and ids. Non-doubles DTOs stay
    /// as they are. First throws if a DTO's id matches no loaded match.
    /// </summary>
    private async Task ApplyDoublesTeamNamesAsync(Guid tournamentId, List<MatchDto> dtos)
    {
        var matchIds = dtos.Select(d => d.Id).ToList();
        if (matchIds.Count == 0) return;

        var matches = await _db.Matches
            .AsNoTracking()
            .Include(m => m.Players)
            .Include(m => m.Event)
            .Where(m => matchIds.Contains(m.Id))
            .ToListAsync();

        for (var i = 0; i < dtos.Count; i++)
        {
            var match = matches.First(m => m.Id == dtos[i].Id);
            if (!MatchDoublesHelper.IsDoublesMatch(match))
                continue;

            var (names, ids) = await BuildDoublesTeamsAsync(tournamentId, match.Id, match.Players.ToList());
            dtos[i] = dtos[i] with
            {
                IsDoubles = true,
                DoublesTeamNames = names,
                DoublesTeamPlayerIds = ids
            };
        }
    }

    /// <summary>
    /// Returns the first argument trimmed if it is not blank. Otherwise it returns the second
    /// argument trimmed, and a null second argument gives an empty string, never null.
    /// </summary>
    private static string? FirstName(string? ar, string? en)
    {
        if (!string.IsNullOrWhiteSpace(ar)) return ar.Trim();
        return (en ?? string.Empty).Trim();
    }

    /// <summary>
    /// True only when both sides are present: each side needs either a non-empty profile id or a
    /// non-blank guest name.
    /// </summary>
    private static bool HasCompleteDrawTeam(ManagedDrawPlayer player) =>
        ((player.PlayerProfileId ?? Guid.Empty) != Guid.Empty || !string.IsNullOrWhiteSpace(player.GuestName))
        && ((player.PartnerPlayerProfileId ?? Guid.Empty) != Guid.Empty || !string.IsNullOrWhiteSpace(player.PartnerGuestName));

    /// <summary>
    /// Builds one name string and one id list for side 1, then for side 2. Players with an empty
    /// profile id are ignored, and profiles that cannot be found are skipped.
    /// </summary>
    private async Task<(List<string> Names, List<List<Guid>> Ids)> BuildDoublesTeamsAsync(Guid tournamentId, Guid matchId, List<MatchPlayer> players)
    {
        var category = await _db.Matches.AsNoTracking().Where(m => m.Id == matchId).Select(m => m.Event!.Name).FirstOrDefaultAsync();
        var names = new List<string>();
        var ids = new List<List<Guid>>();
        for (var side = 1; side <= 2; side++)
        {
            var team = players.Where(p => p.Side == side && p.PlayerProfileId != Guid.Empty).Select(p => p.PlayerProfileId).ToList();
            var members = new List<string>();
            // The loop runs over a copy because a partner found through the subscription is
            // appended to team during iteration.
            foreach (var profileId in team.ToList())
            {
                var profile = await _db.PlayerProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == profileId);
                if (profile == null) continue;
                members.Add(FirstName(profile.FullNameAr, profile.FullNameEn)!);
                // A subscription partner is looked up only when the side has a single drawn
                // player. For example, side 1 holding A alone, with A's subscription naming
                // partner B, gives ids [A, B] and the name "A / B".
                if (team.Count > 1) continue;
                var sub = (await _db.TournamentSubscriptions.AsNoTracking()
                        .Where(s => s.TournamentId == tournamentId && s.UserId == profile.UserId)
                        .ToListAsync())
                    .FirstOrDefault(s => CompetitionCategories.NamesMatch(s.CompetitionCategory, category));
                if (sub?.PartnerPlayerProfileId is { } partnerId)
                {
                    var partner = await _db.PlayerProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == partnerId);
                    team.Add(partnerId);
                    members.Add(FirstName(partner?.FullNameAr, partner?.FullNameEn)!);
                }
                else if (!string.IsNullOrWhiteSpace(sub?.PartnerGuestName))
                    members.Add(sub.PartnerGuestName.Trim());
            }
            // Members are joined with " / ". A side with no resolvable players yields an empty
            // string and an empty id list.
            names.Add(string.Join(" / ", members));
            ids.Add(team);
        }
        return (names, ids);
    }

    private async Task ReplaceSubscriptionPlayerAsync(Guid tournamentId, Guid? eventId, Guid fromId, Guid toId)
    {
        // Nothing happens unless there is an event and both ids are non-empty and different.
        if (!eventId.HasValue || fromId == Guid.Empty || toId == Guid.Empty || fromId == toId)
            return;

        var from = await _db.PlayerProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == fromId);
        var to = await _db.PlayerProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.Id == toId);
        if (from == null || to == null)
            return;

        var category = await _db.TournamentEvents
            .AsNoTracking()
            .Where(e => e.Id == eventId && e.TournamentId == tournamentId)
            .Select(e => e.Name)
            .FirstOrDefaultAsync();
        if (string.IsNullOrWhiteSpace(category))
            return;

        var sub = (await _db.TournamentSubscriptions.Where(s =>
            s.TournamentId == tournamentId &&
            s.UserId == from.UserId).ToListAsync()).FirstOrDefault(s =>
            CompetitionCategories.NamesMatch(s.CompetitionCategory, category.Trim()));
        // The old player's subscription matching the event category is only marked for removal
        // here. It is written by the next SaveChangesAsync on the context.
        if (sub != null)
            _db.TournamentSubscriptions.Remove(sub);
    }

    /// <summary>
    /// Deletes, for the event's category, the tournament subscriptions of players who were in the
    /// previous draw but are neither kept nor a kept player's partner. For example, previous {A, B,
    /// C}, kept {A} and partners {A→B} leave C removed.
    /// </summary>
    private async Task PruneRemovedDrawSubscriptionsAsync(
        Guid tournamentId,
        Guid? eventId,
        List<Guid> keptProfileIds,
        IReadOnlyDictionary<Guid, Guid>? partners,
        List<Guid> previousProfileIds)
    {
        if (!eventId.HasValue || previousProfileIds.Count == 0)
            return;

        var evMeta = await _db.TournamentEvents
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
        var category = (evMeta?.Name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(category))
            return;

        // Empty partner ids are skipped, so Guid.Empty never enters the keep set.
        var keep = new HashSet<Guid>(keptProfileIds);
        if (partners != null)
        {
            foreach (var partnerId in partners.Values)
            {
                if (partnerId != Guid.Empty)
                    keep.Add(partnerId);
            }
        }

        var removedIds = previousProfileIds.Where(id => !keep.Contains(id)).Distinct().ToList();
        if (removedIds.Count == 0)
            return;

        var removedUsers = await _db.PlayerProfiles
            .AsNoTracking()
            .Where(p => removedIds.Contains(p.Id))
            .Select(p => p.UserId)
            .ToListAsync();
        if (removedUsers.Count == 0)
            return;

        // Category matching runs in memory after loading all of the tournament's subscriptions for
        // the removed users, then the matches are deleted in one save.
        var subs = (await _db.TournamentSubscriptions
                .Where(s => s.TournamentId == tournamentId && removedUsers.Contains(s.UserId))
                .ToListAsync())
            .Where(s => CompetitionCategories.NamesMatch(s.CompetitionCategory, category))
            .ToList();
        if (subs.Count == 0)
            return;

        _db.TournamentSubscriptions.RemoveRange(subs);
        await _db.SaveChangesAsync();
    }
    /// <summary>
    /// Resolves each usable entry to a profile id plus an optional partner, then ensures
    /// subscriptions for all of them. Any failure returns before anything is written.
    /// </summary>
    public async Task<ApiResponse<bool>> EnrollDrawPlayersAsync(
        Guid tournamentId,
        EnrollDrawPlayersRequest request,
        string userId,
        string userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<bool>.Fail("Access denied.");
        if (request.EventId == Guid.Empty)
            return ApiResponse<bool>.Fail("اختر المسابقة أولًا.");

        var ev = await _db.TournamentEvents.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == request.EventId && e.TournamentId == tournamentId);
        if (ev == null)
            return ApiResponse<bool>.Fail("المسابقة غير موجودة.");

        var doubles = CompetitionCategories.IsDoubles(ev.Name) || CompetitionCategories.IsDoubles(ev.NameEn);
        var players = request.Players ?? new List<DrawPlayerRequest>();
        var ids = new List<Guid>();
        var partners = new Dictionary<Guid, Guid>();

        foreach (var player in players)
        {
            // Entries with neither a profile id nor a guest name are ignored silently.
            if ((player.PlayerProfileId ?? Guid.Empty) == Guid.Empty && string.IsNullOrWhiteSpace(player.GuestName))
                continue;

            // A guest name is resolved to a profile id. An empty result fails the whole request
            // with that guest's name in the message.
            var id = player.PlayerProfileId is { } profileId && profileId != Guid.Empty
                ? profileId
                : await FindGuestProfileByName(player.GuestName!);
            if (id == Guid.Empty)
                return ApiResponse<bool>.Fail("تعذر إضافة اللاعب: " + player.GuestName);

            Guid? partnerId = null;
            // A partner equal to the player is ignored. A profile id takes precedence over a
            // partner guest name, and an unresolvable partner guest fails the request.
            if (player.PartnerPlayerProfileId is { } partnerProfileId &&
                partnerProfileId != Guid.Empty &&
                partnerProfileId != id)
            {
                partnerId = partnerProfileId;
            }
            else if (!string.IsNullOrWhiteSpace(player.PartnerGuestName))
            {
                var partner = await FindGuestProfileByName(player.PartnerGuestName);
                if (partner == Guid.Empty)
                    return ApiResponse<bool>.Fail("تعذر إضافة الشريك: " + player.PartnerGuestName);
                if (partner != id)
                    partnerId = partner;
            }

            // In a doubles event, an entry without a partner is skipped, not rejected. The
            // emptiness checks below report the case where no full team remains.
            if (doubles && !partnerId.HasValue)
                continue;
            // A repeated player is added once, and the later entry's partner overwrites an earlier
            // one in the map.
            if (!ids.Contains(id))
                ids.Add(id);
            if (partnerId is { } actualPartnerId)
                partners[id] = actualPartnerId;
        }

        if (doubles && ids.Count == 0)
            return ApiResponse<bool>.Fail("في الزوجي أضف فريقًا كاملًا: مسجّلان، أو مسجّل+ضيف، أو ضيفان.");
        if (ids.Count == 0)
            return ApiResponse<bool>.Fail("اختر لاعبًا واحدًا على الأقل.");

        await EnsureDrawSubscriptionsAsync(tournamentId, request.EventId, ids, partners);
        return ApiResponse<bool>.Ok(true);
    }

    /// <summary>
    /// ترقية اللاعبين الناجحين من الـBYE.
    /// </summary>
    private async Task CompleteKnockoutByesAsync(Guid tournamentId, Guid? eventId)
    {
        // Each pass re-queries candidates and pairing, because the tracker is cleared after every
        // save. Only the first intentional bye by SlotIndex is completed per pass, and the loop
        // ends when none is left. A null event matches only matches without an event.
        while (true)
        {
            var candidates = await _db.Matches
                .Include(m => m.Players)
                .Where(m =>
                    m.TournamentId == tournamentId &&
                    m.DrawStage == "knockout" &&
                    (eventId == null ? m.EventId == null : m.EventId == eventId) &&
                    m.BracketRound == 1 &&
                    m.Status == MatchStatus.Scheduled &&
                    m.Players.Count == 1)
                .OrderBy(m => m.SlotIndex)
                .ToListAsync();

            var pairing = await LoadPairingAsync(tournamentId, eventId);
            var target = candidates.FirstOrDefault(m => IsIntentionalBye(pairing, m));
            if (target == null) break;

            var winnerId = target.Players.First().PlayerProfileId;
            await CompleteWalkoverAsync(target, winnerId, "BYE");
            await _db.SaveChangesAsync();
            // Clearing the tracker keeps the next pass reading saved state, not entities changed
            // by the walkover.
            _db.ChangeTracker.Clear();
        }

        await SyncKnockoutWinnerPlacementsAsync(tournamentId, eventId);
    }

    /// <summary>
    /// يحدّث LeaderboardMatches لكل بطل نجح تلقائياً من الـBYE.
    /// </summary>
    private async Task SyncKnockoutWinnerPlacementsAsync(Guid tournamentId, Guid? eventId)
    {
        // Selects every completed knockout match in any round that has one player, a winner and a
        // score starting with "Walkover", not only the byes completed in this call.
        var byeWinners = await _db.Matches
            .AsNoTracking()
            .Include(m => m.Players)
            .Include(m => m.Result).ThenInclude(r => r!.WinnerPlayerProfile)
            .Where(m =>
                m.TournamentId == tournamentId &&
                m.DrawStage == "knockout" &&
                m.EventId == eventId &&
                m.Status == MatchStatus.Completed &&
                m.Result!.WinnerPlayerProfileId != null &&
                m.Players.Count == 1 &&
                (m.Result.Score ?? "").StartsWith("Walkover"))
            .ToListAsync();

        foreach (var match in byeWinners)
        {
            var winnerId = match.Result!.WinnerPlayerProfileId;
            if (winnerId == null) continue;

            var playerName = match.Result.WinnerPlayerProfile?.FullNameAr
                          ?? match.Players.FirstOrDefault()?.PlayerProfile?.FullNameAr;

            // A leaderboard row is matched by tournament, match number and winner. A row marked
            // "Withdrawn" is left as it is, and any other row is overwritten as a one-set walkover
            // win.
            var existing = await _db.LeaderboardMatches
                .FirstOrDefaultAsync(lm => lm.TournamentId == tournamentId &&
                                            lm.MatchNumber == match.MatchNumber &&
                                            lm.PlayerId == winnerId);
            if (existing != null)
            {
                if (existing.PlayerResult == "Withdrawn")
                    continue;
                existing.PlayerResult = "Win";
                existing.SetsWon = 1;
                existing.SetsLost = 0;
                existing.SetScore = "Walkover";
            }
            else
            {
                // New rows are always written with IsPartnerA set to true and a UTC timestamp. The
                // note text depends on whether a player name was found.
                _db.LeaderboardMatches.Add(new LeaderboardMatch
                {
                    TournamentId = tournamentId,
                    MatchNumber = match.MatchNumber,
                    PlayerId = winnerId.Value,
                    IsPartnerA = true,
                    PlayerResult = "Win",
                    SetsWon = 1,
                    SetsLost = 0,
                    SetScore = "Walkover",
                    RecordedAt = DateTime.UtcNow,
                    Notes = playerName is null or ""
                        ? $"B — 1375 BYE গمت in Round {match.BracketRound}"
                        : $"B — 1375 BYE from Round {match.BracketRound}" +
                          $" (auto · {playerName})"
                });
            }
        }

        // All added or updated leaderboard rows are written in this single save.
        await _db.SaveChangesAsync();
    }

    public Task<ApiResponse<IEnumerable<MatchDto>>> GetDrawAsync(Guid tournamentId, Guid? eventId = null)
        => ListDrawAsync(tournamentId, eventId);

    /// <summary>بناء شجرة الإقصاء من ترتيب المجموعات (سحب) وحفظها في النظام.</summary>
    public async Task<ApiResponse<IEnumerable<MatchDto>>> BuildKnockoutFromGroupsAsync(
        Guid tournamentId,
        Guid? eventId,
        string userId,
        string userRole,
        bool replaceExisting = true)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Access denied.");

        // The call uses the replaceExisting argument and true for the last flag, and a failure
        // without its own error gets a fallback message.
        var result = await BuildKnockoutFromGroupsInternalAsync(tournamentId, eventId, replaceExisting, true);
        if (!result.Success)
            return ApiResponse<IEnumerable<MatchDto>>.Fail(result.Error ?? "تعذر بناء الخروج المغلوب.");

        return await ListDrawAsync(tournamentId, eventId);
    }

    /// <summary>
    /// Called after every draw generation. It always passes replaceExisting true and false for the
    /// last flag.
    /// </summary>
    private async Task TryAutoBuildKnockoutFromGroupsAsync(Guid tournamentId, Guid? eventId)
    {
        try
        {
            // The result is ignored and any exception is caught, so a failed automatic build never
            // fails the draw that triggered it.
            await BuildKnockoutFromGroupsInternalAsync(tournamentId, eventId, true, false);
        }
        catch
        {
            // كتابة بعد القرعة؛ فشل البناء التلقائي لا يمنع عرض Round 1.
        }
    }
}
