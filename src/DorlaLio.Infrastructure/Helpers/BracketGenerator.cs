/*
 * Builds the match list for one competition's draw. BuildForTournamentAsync picks the seats,
 * either from the competition's managed draw recipe or by seating entrants taken from the request,
 * the recipe's player list or the subscriptions. BuildMatchesAsync then resolves each seat to a
 * player profile and hands the result to MatchService's group or knockout builder. For knockouts
 * it also completes bye matches and moves their winners into the next round. Seeding depends on
 * entrants being listed best first: SeedRanks, SeedCount and SnakeGroup turn that order into
 * bracket positions, seeds and groups.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Services;

namespace DorlaLio.Infrastructure.Helpers;

/// <summary>
/// Builds a competition's draw: a knockout tree (seeds placed apart, byes in front of the top seeds)
/// or round-robin groups (up to <see cref="GroupSize"/> players, seeds spread over the groups).
/// </summary>
internal static class BracketGenerator
{
    /// <summary>
    /// Used both as the divisor in GroupCount and as the group size passed to
    /// MatchService.BuildGroupMatches.
    /// </summary>
    public const int GroupSize = 4;

    /// <summary>
    /// Entry point for one draw; type chooses round robin or knockout. useByes, numberOfByes and
    /// byeMode are passed through unchanged to BuildMatchesAsync, and shuffleSeed and byeMode also
    /// shape the seating when entrants are seated afresh.
    /// </summary>
    public static async Task<(List<Match> Matches, string? Warning)> BuildForTournamentAsync(
        AppDbContext db, Tournament t, string type, List<DrawPlayerRequest> players, int? shuffleSeed,
        Guid? eventId, bool scheduleAllStages, bool useByes, int numberOfByes, string? byeMode)
    {
        var roundRobin = IsRoundRobin(type);
        ManagedDrawRecipe? recipe = null;
        // No recipe is looked up for a tournament-wide draw (eventId null), so those draws always
        // seat entrants from the players or the subscriptions.
        if (eventId is Guid eid)
            ManagedDrawService.TryGetRecipe(t, eid, false, out recipe);

        // The competition's managed draw keeps the seats drawn for it; otherwise draw the given (or subscribed) players.
        List<ManagedDrawPlayer?> seats;
        // Recipe seats are reused only if there is at least one and the recipe's type is the same
        // draw kind as the requested type; otherwise entrants are seated afresh.
        if (recipe is { Seats.Count: > 0 } && IsRoundRobin(recipe.Type) == roundRobin)
            seats = recipe.Seats;
        else
        {
            // Entrant sources in priority order: the request's players that have a profile id or
            // guest name, then the recipe's player list, then the subscriptions; each fallback
            // runs only when the previous source gave none.
            var entrants = ToEntrants(players);
            if (entrants.Count == 0)
                entrants = recipe?.Players ?? [];
            if (entrants.Count == 0)
                entrants = await SubscribedEntrantsAsync(db, t.Id, eventId);
            seats = Seat(entrants, roundRobin, shuffleSeed, byeMode);
        }

        // A tournament whose StartDate is left at default(DateTime) is scheduled from the current
        // UTC time instead.
        var start = t.StartDate == default ? DateTime.UtcNow : t.StartDate;
        return await BuildMatchesAsync(db, t.Id, eventId, seats, roundRobin, useByes, numberOfByes, byeMode, start);
    }

    /// <summary>
    /// Any other value, including null, means knockout; the comparison trims and ignores case.
    /// </summary>
    public static bool IsRoundRobin(string? type) =>
        string.Equals(type?.Trim(), "RoundRobin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drops rows that have neither a non-empty profile id nor a non-blank guest name. The
    /// remaining order is kept, so the caller's list order becomes the seeding order.
    /// </summary>
    public static List<ManagedDrawPlayer> ToEntrants(List<DrawPlayerRequest> players) => players
        .Where(x => (x.PlayerProfileId ?? Guid.Empty) != Guid.Empty || !string.IsNullOrWhiteSpace(x.GuestName))
        .Select(x => new ManagedDrawPlayer(x.PlayerProfileId, x.GuestName, x.ClubName, x.PositionInClub, x.PartnerPlayerProfileId, x.PartnerGuestName))
        .ToList();

    /// <summary>
    /// Seats the entrants, listed best first. Knockout: one seat per bracket position (null = empty seat).
    /// Round robin: the entrants in drawing order. A shuffle seed draws the unseeded entrants at random;
    /// bye mode "Random" draws everyone (so the byes fall on random entrants).
    /// </summary>
    public static List<ManagedDrawPlayer?> Seat(List<ManagedDrawPlayer> entrants, bool roundRobin, int? shuffleSeed, string? byeMode)
    {
        // The size only matters for knockouts, where it fixes the seed count and the number of
        // positions; round robin ignores it.
        var size = MatchService.NextPowerOfTwo(entrants.Count);
        var randomByes = IsRandomByes(byeMode);
        var order = entrants;
        if (shuffleSeed.HasValue || randomByes)
        {
            // The first keep entrants stay in place and the rest are shuffled. keep is zero for
            // random byes, the group count for round robin (so each group keeps one top entrant),
            // and the seed count for a knockout. For example, 10 round-robin entrants give 3
            // groups, so the top 3 stay fixed.
            var keep = randomByes ? 0 : roundRobin ? GroupCount(entrants.Count) : SeedCount(size);
            // A given seed makes the shuffle repeatable; without one, only random byes reach this
            // point, and the order differs on each call.
            var random = shuffleSeed is int seed ? new Random(seed) : new Random();
            // Random.Next supplies one sort key per element, which shuffles the tail while the
            // kept prefix stays first.
            order = entrants.Take(keep).Concat(entrants.Skip(keep).OrderBy(_ => random.Next())).ToList();
        }

        // Round robin returns every entrant with no empty seats; the grouping is done later, in
        // BuildMatchesAsync.
        if (roundRobin)
            return order.Cast<ManagedDrawPlayer?>().ToList();
        // Position i gets the entrant whose rank is SeedRanks(size)[i], or null when that rank
        // exceeds the entrant count. For example, 6 entrants in 8 positions: ranks 1,8,4,5,2,7,3,6
        // give entrants 1,null,4,5,2,null,3,6, so ranks 1 and 2 meet the empty seats.
        return SeedRanks(size).Select(rank => rank <= order.Count ? order[rank - 1] : null).ToList();
    }

    /// <summary>
    /// Needs at least two seats that resolve to a profile; otherwise it returns no matches, with
    /// the lookup warning or a prompt to add players. A lookup warning is also returned alongside a
    /// successful result.
    /// </summary>
    internal static async Task<(List<Match> Matches, string? Warning)> BuildMatchesAsync(
        AppDbContext db, Guid tournamentId, Guid? eventId, List<ManagedDrawPlayer?> seats,
        bool roundRobin, bool useByes, int numberOfByes, string? byeMode, DateTime start)
    {
        var (ids, warning) = await ResolveAsync(db, seats);
        if (ids.Count(id => id != Guid.Empty) < 2)
            return ([], warning ?? "Add at least two players to the draw.");

        if (roundRobin)
        {
            // Unresolved seats are dropped here, so the groups hold only found players, still in
            // seat order.
            var entrants = ids.Where(id => id != Guid.Empty).ToList();
            var groups = GroupCount(entrants.Count);
            // Tags each entrant with a 1-based group in snake order; for example, 10 entrants over
            // 3 groups go 1,2,3,3,2,1,1,2,3,3.
            var grouped = entrants.Select((id, i) => (id, (int?)SnakeGroup(i, groups))).ToList();
            return (MatchService.BuildGroupMatches(tournamentId, eventId, grouped, GroupSize, start, []), warning);
        }

        // This is the same SeedRanks order that Seat used, so ranks[i] is the rank sitting at seat
        // i; the seat list must be laid out that way for the seeds and byes below to line up.
        var ranks = SeedRanks(seats.Count);
        // Random byes turn seeding off, so no player gets a seed number.
        var seeds = IsRandomByes(byeMode) ? 0 : SeedCount(seats.Count);
        var entered = seats.Count(s => s != null);
        // Zero when byes are off. Otherwise it is the requested number capped at the count of
        // empty seats, or all empty seats when none is requested. For example, 8 seats with 6
        // entered and numberOfByes 1 give 1 bye.
        var byes = !useByes ? 0 : numberOfByes > 0 ? Math.Min(numberOfByes, seats.Count - entered) : seats.Count - entered;
        // Pairs each seat's profile id with a seed, given only to a resolved seat whose rank is
        // within the seed count; with 8 seats SeedCount is 2, so ranks 1 and 2 are seeded.
        var slots = ids.Select((id, i) => (id, id != Guid.Empty && ranks[i] <= seeds ? (int?)ranks[i] : null)).ToList();
        var matches = MatchService.BuildKnockoutMatches(tournamentId, eventId, slots, start);

        // The top seeds face the byes (the highest ranks) and go straight through to the next round.
        foreach (var match in matches.Where(m => m.BracketRound == 1 && m.Players.Count == 1))
        {
            var player = match.Players.First();
            // The opponent's seat index. The code takes seats 2k and 2k+1 as the two sides of
            // match slot k, so a side-1 player's bye seat is 2k+1 and a side-2 player's is 2k; for
            // example, slot 1, side 1 gives seat 3.
            var byeSeat = match.SlotIndex * 2 + (player.Side == 1 ? 1 : 0);
            // Skipped when the opposite seat holds an entrant (even one whose profile was not
            // found), or when its rank is within seats.Count - byes. For example, with 8 seats and
            // 2 byes only empty seats ranked 7 or 8 count as byes, and an empty seat ranked 6
            // leaves the match open.
            if (seats[byeSeat] != null || ranks[byeSeat] <= seats.Count - byes)
                continue;
            // The bye match is completed with a BYE score and one set credited to the present
            // player's side, so it reads as a win for that side.
            match.Status = MatchStatus.Completed;
            match.Result = new MatchResult
            {
                Id = Guid.NewGuid(),
                MatchId = match.Id,
                WinnerPlayerProfileId = player.PlayerProfileId,
                Score = "BYE",
                SetsWonSide1 = player.Side == 1 ? 1 : 0,
                SetsWonSide2 = player.Side == 2 ? 1 : 0,
                CompletedAt = DateTime.UtcNow
            };
            // When no next match is found in this list or NextSide is unset, the winner is not
            // moved on.
            var next = matches.FirstOrDefault(m => m.Id == match.NextMatchId);
            if (next != null && match.NextSide is int side)
                MatchService.AddSide(next, player.PlayerProfileId, side, player.Seed);
        }
        return (matches, warning);
    }

    private static bool IsRandomByes(string? byeMode) =>
        string.Equals(byeMode?.Trim(), "Random", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A quarter of the bracket size from 4 up, and none below: 4 gives 1, 16 gives 4, and 2 gives
    /// 0.
    /// </summary>
    private static int SeedCount(int bracketSize) => bracketSize >= 4 ? bracketSize / 4 : 0;

    /// <summary>
    /// The ceiling of players divided by GroupSize, at least 1: 9 players give 3 groups, and 0
    /// players give 1.
    /// </summary>
    private static int GroupCount(int players) => Math.Max(1, (players + GroupSize - 1) / GroupSize);

    // 1..G, G..1, 1..G ...: the best entrants land in different groups.
    private static int SnakeGroup(int index, int groups)
    {
        // pos is the index within its row of groups; even rows count up and odd rows count down.
        // For example, with 3 groups index 4 sits in row 1 at pos 1 and goes to group 2.
        var pos = index % groups;
        return (index / groups) % 2 == 0 ? pos + 1 : groups - pos;
    }

    // Rank sitting at each bracket position: 1 and 2 at opposite ends, and so on (8 → 1,8,4,5,2,7,3,6).
    private static List<int> SeedRanks(int bracketSize)
    {
        var ranks = new List<int> { 1, 2 };
        while (ranks.Count < bracketSize)
        {
            // Each pass doubles the list, following every rank r with its opponent n - r, where n
            // is the new size plus one: 1,2 becomes 1,4,2,3 (n 5), then 1,8,4,5,2,7,3,6 (n 9). A
            // size of 1 or less still returns the two ranks 1 and 2.
            var n = ranks.Count * 2 + 1;
            ranks = ranks.SelectMany(r => new[] { r, n - r }).ToList();
        }
        return ranks;
    }

    /// <summary>Profile of each seat (Guid.Empty for an empty seat or a player not found).</summary>
    private static async Task<(List<Guid> Ids, string? Warning)> ResolveAsync(AppDbContext db, List<ManagedDrawPlayer?> seats)
    {
        // All the profile ids are checked in one query; guest names are looked up below with one
        // query per seat.
        var wanted = seats.Where(s => s?.PlayerProfileId != null).Select(s => s!.PlayerProfileId!.Value).ToList();
        var known = await db.PlayerProfiles.Where(p => wanted.Contains(p.Id)).Select(p => p.Id).ToListAsync();
        var ids = new List<Guid>();
        var missing = new List<string>();
        foreach (var seat in seats)
        {
            var id = Guid.Empty;
            // A non-empty profile id takes precedence over a guest name on the same seat; an
            // unknown id is reported by its Guid text, and the seat stays empty.
            if (seat?.PlayerProfileId is Guid pid && pid != Guid.Empty)
            {
                if (known.Contains(pid)) id = pid;
                else missing.Add(pid.ToString());
            }
            else if (!string.IsNullOrWhiteSpace(seat?.GuestName))
            {
                var name = seat.GuestName.Trim();
                // A guest name matches a profile only by exact Arabic or English full name after
                // trimming; with several matches, FirstOrDefaultAsync takes one with no ordering
                // set.
                id = await db.PlayerProfiles.Where(p => p.FullNameAr == name || p.FullNameEn == name)
                    .Select(p => p.Id).FirstOrDefaultAsync();
                if (id == Guid.Empty) missing.Add(name);
            }
            // One id per seat, in seat order, so ids[i] stays aligned with seats[i] and ranks[i].
            ids.Add(id);
        }
        // The warning lists every unresolved id or name, joined by commas; it is null when all
        // seats resolved.
        return (ids, missing.Count == 0 ? null : "Players not found (enrol them first): " + string.Join(", ", missing));
    }

    /// <summary>The players subscribed to the competition, best ranked first; a doubles team enters once.</summary>
    private static async Task<List<ManagedDrawPlayer>> SubscribedEntrantsAsync(AppDbContext db, Guid tournamentId, Guid? eventId)
    {
        // For an event, only subscriptions whose CompetitionCategory matches the event's Name by
        // CompetitionCategories.NamesMatch are taken. With no event, or an event id that is not
        // found, all of the tournament's subscriptions are taken.
        var category = eventId == null ? null
            : await db.TournamentEvents.Where(e => e.Id == eventId).Select(e => e.Name).FirstOrDefaultAsync();
        // The category filter runs in memory after ToListAsync, over the subscriptions in sign-up
        // order.
        var subs = (await db.TournamentSubscriptions.Where(s => s.TournamentId == tournamentId).OrderBy(s => s.CreatedAt).ToListAsync())
            .Where(s => category == null || CompetitionCategories.NamesMatch(s.CompetitionCategory, category))
            .ToList();
        var userIds = subs.Select(s => s.UserId).ToList();
        var profiles = await db.PlayerProfiles.Where(p => userIds.Contains(p.UserId)).ToListAsync();

        // taken holds every profile already entered, partners included. A user subscribed twice,
        // or a partner who also signed up later, enters only once, with the earliest subscription
        // winning; subscribers without a profile are skipped.
        var taken = new HashSet<Guid>();
        var entrants = new List<(ManagedDrawPlayer Player, int Ranking)>();
        foreach (var sub in subs)
        {
            var profile = profiles.FirstOrDefault(p => p.UserId == sub.UserId);
            if (profile == null || !taken.Add(profile.Id))
                continue;
            if (sub.PartnerPlayerProfileId is Guid partner)
                taken.Add(partner);
            entrants.Add((new ManagedDrawPlayer(profile.Id, null, null, null, sub.PartnerPlayerProfileId, sub.PartnerGuestName), profile.Ranking));
        }
        // OrderBy is a stable sort, so equal rankings keep their sign-up order; rankings 3, 1, 3
        // give the 1 first, then the two 3s in sign-up order.
        return entrants.OrderBy(e => e.Ranking).Select(e => e.Player).ToList();
    }
}
