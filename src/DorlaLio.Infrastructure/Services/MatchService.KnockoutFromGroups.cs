/*
 * Builds the knockout bracket for a tournament, or for one of its events, from group-stage
 * results. The method loads the group matches and, for an event, its saved order-of-play settings
 * (pairing map and bracket size), then checks completion rules. A bracket with a completed match
 * is kept and only its open first-round slots are synced; otherwise existing knockout rows are
 * deleted when allowed. Group winners and runners-up are placed into seeding slots and saved as
 * first-round matches, and helpers then add later rounds, settle byes and apply the order of play.
 * Standings rank by points, head-to-head, game difference and games won.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    // ── Build knockout bracket from completed group-stage matches ────────────
    private async Task<(bool Success, string? Error)> BuildKnockoutFromGroupsInternalAsync(
        Guid tournamentId, Guid? eventId, bool replaceExisting, bool requireAllComplete)
    {
        // Load all group-stage matches
        var groupMatches = await _db.Matches
            .Include(m => m.Players)
            .Include(m => m.Result)
            .Where(m => m.TournamentId == tournamentId
                     && m.DrawStage    == "group")
            .Where(m => eventId.HasValue ? m.EventId == eventId : m.EventId == null)
            .ToListAsync();

        // Order-of-play settings exist only for an event, so a tournament-wide build never has a
        // pairing map.
        KnockoutOrderOfPlayDto? oop = null;
        if (eventId.HasValue)
        {
            var evRow = await _db.TournamentEvents.AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == eventId.Value && e.TournamentId == tournamentId);
            oop = KnockoutOrderOfPlayDefaults.Deserialize(evRow?.OrderOfPlayJson);
        }
        // A saved pairing map with at least one slot lets the build go ahead even with no group
        // matches, because its slots may stay empty.
        var hasPairing = oop?.Pairing is { Count: > 0 };

        if (groupMatches.Count == 0 && !hasPairing)
            return (false, "لا توجد مباريات مجموعات لهذه المسابقة.");

        var activeGroupMatches = groupMatches.Where(m => m.Status != MatchStatus.Cancelled).ToList();
        if (activeGroupMatches.Count == 0 && !hasPairing)
            return (false, "كل مباريات المجموعات ملغاة.");

        // Any non-cancelled match that is not Completed counts, so scheduled or in-progress
        // matches make the groups incomplete.
        var incomplete = activeGroupMatches.Any(m => m.Status != MatchStatus.Completed);

        if (requireAllComplete && incomplete)
            return (false, "ما زالت هناك مباريات مجموعات لم تنتهِ. أكمل كل المجموعات أولًا.");

        // Load existing knockout matches for comparison
        var existingKoQuery = _db.Matches
            .Include(m => m.Players)
            .Include(m => m.Result)
            .Where(m => m.TournamentId == tournamentId && m.DrawStage == "knockout");
        if (eventId.HasValue)
            existingKoQuery = existingKoQuery.Where(m => m.EventId == eventId);
        else
            existingKoQuery = existingKoQuery.Where(m => m.EventId == null);

        var existingKo = await existingKoQuery.ToListAsync();

        if (existingKo.Count > 0)
        {
            // If knockout has any completed matches, lock it
            var koStarted = existingKo.Any(m => m.Status == MatchStatus.Completed);
            // Once any knockout match is completed the bracket is never rebuilt, even with
            // replaceExisting; the call still reports success after syncing the open slots.
            if (koStarted)
            {
                // Still sync the open first-round slots if groups changed
                await SyncOpenFirstRoundSlotsAsync(tournamentId, eventId, activeGroupMatches);
                return (true, null);
            }

            // A match with no players also counts as all-empty here, since All on an empty list is
            // true. A placeholder bracket like this can be overwritten without replaceExisting.
            var koAllEmptySlots = existingKo.All(m => m.Players.All(p => p.PlayerProfileId == Guid.Empty));
            if (!replaceExisting && !koAllEmptySlots)
                return (false, "شجرة الخروج المغلوب موجودة بالفعل.");
        }

        // Only groups whose matches are all completed count toward qualification
        var completedGroupMatches = activeGroupMatches
            .GroupBy(m => m.GroupCode ?? "?")
            .Where(g => g.All(m => m.Status == MatchStatus.Completed))
            .SelectMany(g => g)
            .ToList();

        // For a partial build, the method needs either a pairing map or at least one group whose
        // matches are all completed.
        if (!requireAllComplete && incomplete && !hasPairing && completedGroupMatches.Count == 0)
            return (false, "حدد خريطة الخروج المغلوب أولًا، أو أكمل مجموعة واحدة على الأقل.");

        // A BracketSize of 0 lets ComputeGroupQualifiers derive the size from the slot count.
        var qualifiers = ComputeGroupQualifiers(completedGroupMatches, oop?.Pairing, oop?.BracketSize ?? 0);

        // At least two qualifying players are required unless a pairing map is saved
        if (qualifiers.Count(q => q.Item1 != Guid.Empty) < 2 && !hasPairing)
            return (false, "لا يوجد متأهلون كافون لبناء الخروج المغلوب (يلزم لاعبان على الأقل)، أو احفظ خريطة الأدوار أولًا.");

        if (existingKo.Count > 0)
        {
            // Clear links BEFORE deleting — otherwise self-references will
            // cause a constraint violation when EF tries to delete all rows.
            foreach (var m in existingKo)
            {
                m.NextMatchId = null;
                m.NextSide    = null;
            }
            await _db.SaveChangesAsync();   // persist the nulled links first
            // Rows are removed only after the first save has cleared NextMatchId, so no row still
            // points at another one being deleted.
            _db.Matches.RemoveRange(existingKo);
            await _db.SaveChangesAsync();
            // Clear the change tracker so the following Add() doesn't conflict
            // with entities that are still tracked in the deleted state.
            _db.ChangeTracker.Clear();
        }

        // Determine bracket start date
        var t     = await _db.Tournaments.FirstAsync(x => x.Id == tournamentId);
        // An unset start date falls back to the current UTC time, and knockout matches are dated
        // one day after the start.
        var start = t.StartDate == default ? DateTime.UtcNow : t.StartDate;

        // Build the bracket
        var koMatches = BuildKnockoutMatches(tournamentId, eventId, qualifiers, start.AddDays(1), false, 0);

        // Only first-round matches are added here; later rounds are built afterwards.
        var firstRound = koMatches.Where(m => m.BracketRound == 1 && (hasPairing || m.Players.Count > 0)).ToList();

        // Clear the links on the first-round matches before saving them.
        foreach (var m in firstRound)
        {
            // Later-round matches are not added in this step, so each first-round row is saved
            // without a link. EnsureFullKnockoutTreeAsync works from the saved rows.
            m.NextMatchId = null;
            m.NextSide    = null;
        }
        _db.Matches.AddRange(firstRound);
        await _db.SaveChangesAsync();
        // The tracker is cleared again so the helpers below load fresh rows instead of the objects
        // just added.
        _db.ChangeTracker.Clear();

        // Build the remaining rounds, resolve byes and apply the order of play.
        await EnsureFullKnockoutTreeAsync(tournamentId, eventId, start.AddDays(1));
        // Byes are resolved only after the full tree exists, and the order of play is applied
        // last.
        await CompleteKnockoutByesAsync(tournamentId, eventId);
        await TryApplyOrderOfPlayAsync(tournamentId, eventId);
        return (true, null);
    }

    /// <summary>
    /// Returns one (player id, int?) pair per bracket slot, with the int always null here and
    /// Guid.Empty marking an empty slot or bye. The list length is a power of two between 2 and 32.
    /// </summary>
    private static List<(Guid, int?)> ComputeGroupQualifiers(
        List<Match> groupMatches,
        List<KnockoutPairingSlotDto>? pairing,
        int bracketSize)
    {
        // Both maps are keyed by group number. first holds each group's top player and second its
        // runner-up.
        var first = new Dictionary<int, Guid>();
        var second = new Dictionary<int, Guid>();

        var list = groupMatches.GroupBy(m => m.GroupCode ?? "?")
                             .OrderBy(g => int.TryParse(g.Key, out int v) ? v : int.MaxValue).ThenBy(g => g.Key);

        foreach (var g in list)
        {
            // Groups with a non-numeric code, a null code (grouped as "?") or a number of zero or
            // less never produce qualifiers.
            if (!int.TryParse(g.Key, out int groupNo) || groupNo <= 0) continue;
            var matches = g.ToList();
            // A group with no completed, scored match has no standings worth ranking, so it gets
            // no qualifier.
            if (!matches.Any(IsCompletedWithResult)) continue;
            var ranked = GroupStandings(matches);
            if (ranked.Count == 0) continue;
            first[groupNo] = ranked[0];
            if (ranked.Count > 1)
                second[groupNo] = ranked[1];
        }
        // This counts the groups that produced a winner, not the highest group number. With groups
        // 1, 2 and 5, groupCount is 3, and the generic template looks up only groups 1 to 3.
        var groupCount = first.Count;

        if (pairing is { Count: > 0 })
        {
            // The kinds "1st" and "2nd" look up the named group, and a group with no entry gives
            // Guid.Empty. Any other kind becomes an empty slot.
            var fromPairing = pairing
                .Select(s => s.Kind == "1st" ? (first.GetValueOrDefault(s.Group), (int?)null)
                    : s.Kind == "2nd" ? (second.GetValueOrDefault(s.Group), (int?)null)
                    : (Guid.Empty, (int?)null))
                .ToList();
            // Without a saved size, for example, 6 pairing slots round up to a bracket of 8.
            var n = bracketSize > 0 ? bracketSize : NextPowerOfTwo(fromPairing.Count);
            return PadOrTrimSlots(fromPairing, n);
        }

        // With no pairing map and no ranked group, the empty list makes the caller reject the
        // build for having fewer than two qualifiers.
        if (groupCount is 0) return [];

        // Four groups use a fixed 8-slot layout, and five to eight groups use fixed 16-slot
        // layouts. Any other count (1–3 or 9 and up) falls back to the generic 16-slot builder.
        var template = groupCount switch
        {
            7 => new[]
            {
                ("1st", 1), ("BYE", 0), ("1st", 7), ("2nd", 2),
                ("1st", 6), ("2nd", 5), ("1st", 4), ("2nd", 3),
                ("1st", 3), ("2nd", 4), ("1st", 5), ("2nd", 6),
                ("2nd", 1), ("2nd", 7), ("1st", 2), ("BYE", 0),
            },
            6 => new[]
            {
                ("1st", 3), ("BYE", 0), ("1st", 1), ("2nd", 2),
                ("2nd", 3), ("2nd", 4), ("1st", 5), ("BYE", 0),
                ("1st", 4), ("BYE", 0), ("2nd", 5), ("2nd", 6),
                ("1st", 2), ("2nd", 1), ("1st", 6), ("BYE", 0),
            },
            5 => new[]
            {
                ("1st", 2), ("BYE", 0), ("1st", 5), ("BYE", 0),
                ("2nd", 1), ("2nd", 2), ("1st", 3), ("BYE", 0),
                ("1st", 4), ("BYE", 0), ("BYE", 0), ("2nd", 5),
                ("2nd", 3), ("2nd", 4), ("1st", 1), ("BYE", 0),
            },
            4 => new[]
            {
                ("1st", 1), ("2nd", 3), ("1st", 4), ("2nd", 2),
                ("2nd", 4), ("1st", 2), ("2nd", 1), ("1st", 3),
            },
            8 => new[]
            {
                ("1st", 1), ("2nd", 8), ("1st", 4), ("2nd", 5),
                ("1st", 2), ("2nd", 7), ("1st", 3), ("2nd", 6),
                ("1st", 5), ("2nd", 4), ("1st", 6), ("2nd", 3),
                ("1st", 7), ("2nd", 2), ("1st", 8), ("2nd", 1),
            },
            _ => BuildGenericSixteenTemplate(groupCount),
        };

        // A template entry whose group has no winner or runner-up (such as a one-player group with
        // no second place) maps to null, and BYE maps to null.
        var ids = template.Select(tsl => tsl switch {
            ("1st", var x) => first.TryGetValue(x, out var firstId) ? firstId : (Guid?)null,
            ("2nd", var y) => second.TryGetValue(y, out var secondId) ? secondId : (Guid?)null,
            _ => null,
        }).ToList();

        var q = ids.Select(x => x is not null ? (x.Value, (int?)null) : (Guid.Empty, (int?)null)).ToList();
        var size = bracketSize > 0 ? bracketSize : q.Count;
        // With 4 groups and no saved size, 8 slots stay 8. A saved size of 12 rounds to 16 and
        // pads 8 empty slots, while a size of 4 keeps only the first 4 template slots.
        return PadOrTrimSlots(q, NextPowerOfTwo(Math.Max(size, 2)));
    }

    /// <summary>
    /// Starts at 2, so any n of 2 or less gives 2. For example, 5 gives 8 and 8 stays 8.
    /// </summary>
    internal static int NextPowerOfTwo(int n)
    {
        int s = 2;
        while (s < n) s *= 2;
        return s;
    }

    private static List<(Guid, int?)> PadOrTrimSlots(List<(Guid, int?)> slots, int size)
    {
        // The size is rounded up to a power of two and capped at 32, so a request for 40 becomes
        // 64 and then 32. Extra slots are cut from the end, and padding adds empty slots to the
        // given list itself.
        size = Math.Clamp(NextPowerOfTwo(Math.Max(size, 2)), 2, 32);
        if (slots.Count > size) return slots.Take(size).ToList();
        while (slots.Count < size) slots.Add((Guid.Empty, null));
        return slots;
    }

    /// <summary>
    /// Group winners fill the 16 slots in the order 0, 15, 8, 7, 4, 11, 3, 12, and any further
    /// winners take the earliest BYE slots. Runners-up then fill the remaining BYE slots from the
    /// front. With 3 groups, winners sit at 0, 15 and 8 and runners-up at 1, 2 and 3. With 10
    /// groups, only 6 runners-up find a free slot.
    /// </summary>
    private static (string T, int N)[] BuildGenericSixteenTemplate(int groupCount)
    {
        var t = Enumerable.Repeat((T: "BYE", N: 0), 16).ToArray();
        var f = Enumerable.Range(1, groupCount).Select(g => (T: "1st", N: g)).ToList();
        var s = Enumerable.Range(1, groupCount).Select(g => (T: "2nd", N: g)).ToList();
        int[] p = [0, 15, 8, 7, 4, 11, 3, 12];
        int fi = 0;
        foreach (int i in p)
        {
            if (fi >= f.Count) break;
            t[i] = f[fi++];
        }
        while (fi < f.Count)
        {
            int b = Array.FindIndex(t, slot => slot.T == "BYE");
            if (b < 0) break;
            t[b] = f[fi++];
        }
        { int si = 0;
            for (int i = 0; i < t.Length && si < s.Count; i++)
                if (t[i].T == "BYE") t[i] = s[si++];
        }
        return t;
    }

    // ── group standing calculation ──────────────────────────────────────────
    // Returns player IDs ordered by their group standing
    private static List<Guid> GroupStandings(List<Match> matches)
    {
        // Every player who appears in a group match gets an entry, even without a completed match,
        // so unplayed players still rank (with zero points).
        var map = new Dictionary<Guid, (int Points, int Wins, int GW, int GL)>();
        var completed = new List<(Guid A, Guid B, Guid Winner)>();
        foreach (var m in matches)
        {
            foreach (var p in m.Players)
            {
                if (!map.ContainsKey(p.PlayerProfileId))
                    map[p.PlayerProfileId] = (0, 0, 0, 0);
            }

            if (m.Status == MatchStatus.Completed && m.Result is not null)
            {
                // Only the first player listed on each side is credited with games or a
                // head-to-head result.
                var sideA = m.Players.FirstOrDefault(p => p.Side == 1);
                var sideB = m.Players.FirstOrDefault(p => p.Side == 2);
                var (gA, gB) = ParseGames(m.Result.Score);

                if (sideA is not null)
                {
                    var e = map[sideA.PlayerProfileId];
                    map[sideA.PlayerProfileId] = (e.Points, e.Wins, e.GW + gA, e.GL + gB);
                }
                if (sideB is not null)
                {
                    var e = map[sideB.PlayerProfileId];
                    map[sideB.PlayerProfileId] = (e.Points, e.Wins, e.GW + gB, e.GL + gA);
                }

                // The winner earns 3 points only if listed in one of the group's matches. Points
                // therefore rise only with wins, so sorting by points matches sorting by wins.
                if (m.Result.WinnerPlayerProfileId is Guid winner)
                {
                    if (map.ContainsKey(winner))
                    {
                        var e = map[winner];
                        map[winner] = (e.Points + 3, e.Wins + 1, e.GW, e.GL);
                    }
                }

                // Track completed head-to-head result
                if (sideA is not null && sideB is not null && m.Result.WinnerPlayerProfileId is Guid w)
                    completed.Add((sideA.PlayerProfileId, sideB.PlayerProfileId, w));
            }
        }

        var result = map.Keys.ToList();
        result.Sort((a, b) =>
        {
            // 1. Wins (descending)
            var ca = map[a]; var cb = map[b];
            int c = cb.Points.CompareTo(ca.Points); if (c != 0) return c;
            // 2. Head-to-head when exactly two are tied
            int h2h = map.Values.Count(v => v.Points == ca.Points) == 2 ? HeadToHeadOrder(a, b, completed) : 0;
            // A negative value puts a ahead of b.
            if (h2h != 0) return h2h;
            // 3. Game difference (descending)
            int da = ca.GW - ca.GL; int db = cb.GW - cb.GL;
            // For example, 10 games won and 4 lost (+6) ranks above 12 won and 8 lost (+4).
            c = db.CompareTo(da); if (c != 0) return c;
            // 4. Games won (descending)
            c = cb.GW.CompareTo(ca.GW); if (c != 0) return c;
            // 5. Alphabetical by Guid
            return a.CompareTo(b);
        });
        return result;
    }

    private static bool IsCompletedWithResult(Match m) => m.Status == MatchStatus.Completed && m.Result is not null;

    private static int HeadToHeadOrder(Guid a, Guid b, List<(Guid A, Guid B, Guid Winner)> completed)
    {
        // If the pair met more than once, the last meeting in match order decides. Two players who
        // never met compare equal at this step.
        var meeting = completed.LastOrDefault(x => (x.A == a && x.B == b) || (x.A == b && x.B == a));
        if (meeting == default) return 0;
        return meeting.Winner == a ? -1 : meeting.Winner == b ? 1 : 0;
    }

    /// <summary>
    /// The score is split on a hyphen, an en dash or a colon, and only the first two parts are
    /// read. "6-3" gives (6, 3) and "6:4" gives (6, 4). "6-3 4-6" splits into "6", "3 4" and "6",
    /// and since "3 4" is not a number it gives (0, 0), as does any unreadable score.
    /// </summary>
    private static (int A, int B) ParseGames(string? score)
    {
        if (string.IsNullOrWhiteSpace(score)) return (0, 0);
        var parts = score.Split(['-', '–', ':'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length >= 2 && int.TryParse(parts[0], out int a) && int.TryParse(parts[1], out int b)
            ? (a, b)
            : (0, 0);
    }
}
