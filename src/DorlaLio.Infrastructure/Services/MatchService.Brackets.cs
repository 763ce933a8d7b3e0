using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    // قائمة مسطّحة بكل مباريات المجموعات — round-robin داخل كل مجموعة.
    internal static List<Match> BuildGroupMatches(
        Guid tournamentId, Guid? eventId,
        List<(Guid PlayerProfileId, int? Seed)> entrants, int groupSize,
        DateTime start, List<DrawGroupScheduleRequest> schedules)
    {
        List<Match> matches = new();
        var schedByNo = (schedules ?? new List<DrawGroupScheduleRequest>())
            .Where(s => s.GroupNumber > 0).GroupBy(s => s.GroupNumber).ToDictionary(g => g.Key, g => g.First());

        // لو فيه Seeds متحددة → رقم الـ Seed هو رقم المجموعة؛ اللاعبين بدون seed ما بيدخلوش.
        var hasSeeds = entrants.Any(e => e.Seed.HasValue);
        List<(int GroupNumber, List<Guid> Ids)> groupChunks;
        if (hasSeeds)
        {
            groupChunks = entrants
                .Where(e => e.Seed.HasValue)
                .GroupBy(e => e.Seed!.Value)
                .OrderBy(g => g.Key)
                .Select(g => (g.Key, g.Select(x => x.PlayerProfileId).ToList()))
                .ToList();
        }
        else
        {
            // لا seeds → تقسيم بالترتيب على مجموعات بحجم groupSize (المجموعة الأخيرة قد تكون أقل حجماً — عادي)
            var ids = entrants.Select(e => e.PlayerProfileId).ToList();
            groupChunks = ids.Chunk(groupSize)
                .Select((chunk, i) => (i + 1, chunk.ToList()))
                .ToList();
        }

        foreach (var (gNum, memberIds) in groupChunks)
        {
            var groupCode = gNum.ToString();
            var s = schedByNo.GetValueOrDefault(gNum);
            var scheduled = s?.ScheduledAt ?? start;
            var courtId = s?.CourtId;
            // كل الأزواج الممكنة داخل المجموعة (round-robin)
            var pairs = new List<(Guid p1, Guid p2)>();
            for (int x = 0; x < memberIds.Count; x++)
                for (int y = x + 1; y < memberIds.Count; y++)
                    pairs.Add((memberIds[x], memberIds[y]));
            // مباراة لكل زوج بنفس موعد وملعب المجموعة
            int slot = 0;
            foreach (var (p1, p2) in pairs)
            {
                matches.Add(NewMatch(tournamentId, eventId, "group", groupCode,
                    bracketRound: 0, slot++, scheduled, "مجموعة " + groupCode,
                    p1, p2, courtId));
            }
        }
        return matches;
    }

    /// <summary>
    /// يمسح أي Pairing محفوظ من OrderOfPlayJson ويحفظ الـ bracketSize لو كان صحيح.
    /// </summary>
    private async Task ClearGroupPairingAsync(Guid tournamentId, Guid eventId, int bracketSize)
    {
        var ev = await _db.TournamentEvents.FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
        if (ev == null) return;

        var opd = KnockoutOrderOfPlayDefaults.Deserialize(ev.OrderOfPlayJson) ?? new KnockoutOrderOfPlayDto();
        opd.Pairing = new List<KnockoutPairingSlotDto>(); // مسح الـ pairing المحفوظ
        // bracketSize يتحفظ بس لو صحيح (4/8/16/32)، غير كده القيمة القديمة تفضل
        if (bracketSize is 4 or 8 or 16 or 32) opd.BracketSize = bracketSize;

        ev.OrderOfPlayJson = KnockoutOrderOfPlayDefaults.Serialize(opd);
        await _db.SaveChangesAsync();
    }

    internal static List<Match> BuildKnockoutMatches(
        Guid tournamentId, Guid? eventId,
        List<(Guid PlayerProfileId, int? Seed)> playerSlots, DateTime start,
        bool emptySlots = false, int bracketSize = 0)
    {
        // حجم الدور الأول: 1 أو 2 لاعب → 2 (نهائي مباشرة)؛ 3-4 → 4؛ 5-8 → 8؛ 9-16 → 16؛ 17-32 → 32.
        // لو bracketSize صريح (4،8،16،32) وأكبر من الحجم المحسوب، يُفرض.
        int bracket = 1; while (bracket < Math.Max(playerSlots.Count, 2)) bracket *= 2;
        if (bracketSize is 4 or 8 or 16 or 32 && bracketSize > bracket) bracket = bracketSize;
        // bracketSize صريح (4/8/16/32) → forced bracket حتى لو مفيش لاعبين
        if (playerSlots.Count == 0 && bracketSize is 4 or 8 or 16 or 32) bracket = bracketSize;

        // نحط اللاعبين في خانات الـ bracket بالترتيب — الزيادة عن الحجم تتجاهل، والخانة الفاضية بدون seed.
        var seats = new (Guid? PlayerId, int? Seed)[bracket];
        for (int i = 0; i < playerSlots.Count && i < bracket; i++)
        {
            var (pid, seed) = playerSlots[i];
            seats[i] = pid == Guid.Empty ? (null, null) : (pid, seed);
        }

        // بناء شجرة الدور القياسية Round of N → ... → Final — كل player يظهر مرة واحدة فقط.
        var rounds = new List<List<Match>>();
        int roundBracket = bracket, round = 1;
        while (roundBracket >= 2)
        {
            var n = roundBracket / 2; // عدد المباريات في هذا الدور = مشاركون / 2
            var matchesInRound = new List<Match>();
            for (int slot = 0; slot < n; slot++)
            {
                Guid? rp1 = null, rp2 = null;
                int? rs1 = null, rs2 = null;
                // رقم الدور بـ 1 هو الأول — بيسحب اللاعبين. أدوار لاحقة فارغة.
                if (round == 1 && !emptySlots)
                {
                    rp1 = seats[slot * 2].PlayerId; rs1 = seats[slot * 2].Seed;
                    rp2 = seats[slot * 2 + 1].PlayerId; rs2 = seats[slot * 2 + 1].Seed;
                }
                var match = NewMatch(tournamentId, eventId, "knockout", null,
                    round, slot, start.AddDays(round - 1),
                    KnockoutRoundName(roundBracket), rp1, rp2,
                    seed1: rs1, seed2: rs2);
                matchesInRound.Add(match);
            }
            rounds.Add(matchesInRound);
            roundBracket /= 2;
            round++;
        }

        // Link: كل Match في round r (< R_final) ترتبط بـ slot في round r+1
        for (int r = 0; r < rounds.Count - 1; r++)
        {
            for (int i = 0; i < rounds[r].Count; i++)
            {
                var current = rounds[r][i];
                var next = rounds[r + 1][i / 2];
                current.NextMatchId = next.Id;
                current.NextSide = (i % 2) + 1; // slot 0 → side 1, slot 1 → side 2
            }
        }
        return rounds.SelectMany(x => x).ToList();
    }

    private static Match NewMatch(Guid tournamentId, Guid? eventId, string stage, string? group,
        int bracketRound, int slot, DateTime when, string round, Guid? p1, Guid? p2,
        Guid? courtId = null, int? seed1 = null, int? seed2 = null)
    {
        var m = new Match
        {
            Id = Guid.NewGuid(), TournamentId = tournamentId, EventId = eventId, CourtId = courtId,
            Round = round, DrawStage = stage, GroupCode = group,
            BracketRound = bracketRound, SlotIndex = slot,
            ScheduledAt = DateTime.SpecifyKind(when, DateTimeKind.Utc),
            Status = MatchStatus.Scheduled, CreatedAt = DateTime.UtcNow
        };
        AddSide(m, p1, 1, seed1);
        AddSide(m, p2, 2, seed2);
        return m;
    }

    internal static void AddSide(Match match, Guid? playerId, int side, int? seed = null)
    {
        if (playerId is null || playerId == Guid.Empty) return;
        match.Players.Add(new MatchPlayer
        {
            Id = Guid.NewGuid(), MatchId = match.Id, PlayerProfileId = playerId.Value,
            Side = side, Seed = seed, Availability = "Active"
        });
    }

    private static string KnockoutRoundName(int playersInRound) => playersInRound switch
    {
        2 => "Final",                     // المباراة الفعلية للنهائي (آخر دور في الشجرة)
        4 => "Semi Final",
        8 => "Quarter Final",
        16 => "Round 16",
        _ => $"Round of {playersInRound}"
    };

    private static bool IsFinalRoundName(string? round) =>
        string.Equals(round?.Trim(), "Final", StringComparison.OrdinalIgnoreCase)
        || string.Equals(round?.Trim(), "النهائي", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// النهائي فقط ينهي المنافسة. الدور قبل النهائي (Semi Final) يتقدم فائزه للنهائي دائماً.
    /// </summary>
    private static bool IsTerminalKnockoutMatch(Match match) =>
        IsFinalRoundName(match.Round);

    private async Task<List<KnockoutPairingSlotDto>?> LoadPairingAsync(Guid tournamentId, Guid? eventId)
    {
        if (eventId is not Guid eid) return null;
        var ev = await _db.TournamentEvents.AsNoTracking()
            .Where(e => e.Id == eid && e.TournamentId == tournamentId)
            .Select(e => e.OrderOfPlayJson)
            .FirstOrDefaultAsync();
        var opd = KnockoutOrderOfPlayDefaults.Deserialize(ev);
        return opd is { Pairing.Count: > 0 } ? opd.Pairing : null;
    }

    private static bool IsIntentionalBye(List<KnockoutPairingSlotDto>? pairing, Match match)
    {
        if (pairing is null || pairing.Count == 0) return false;
        var player = match.Players.FirstOrDefault();
        if (player is null) return false;
        int oppSide = player.Side == 1 ? 2 : 1;
        int idx = match.SlotIndex * 2 + (oppSide == 1 ? 0 : 1);
        if (idx < 0 || idx >= pairing.Count) return false;
        return string.Equals(pairing[idx].Kind?.Trim(), "BYE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// توزيع افتراضي حسب رقم المجموعة: 1st/2nd/BYE. bracket = 8 (≤4 مجموعات) أو 16 (5-8) أو 32 (أكثر).
    /// مع الالتزام: 1st × N في البداية → 2nd × N بعدها.
    /// </summary>
    private static List<KnockoutPairingSlotDto> DefaultPairing(int groupCount)
    {
        KnockoutPairingSlotDto Slot(string kind, int group) => new() { Kind = kind, Group = group };
        if (groupCount <= 4)
        {
            return new List<KnockoutPairingSlotDto>
            {
                Slot("1st", 1), Slot("2nd", 3), Slot("1st", 4), Slot("2nd", 2),
                Slot("2nd", 4), Slot("1st", 2), Slot("2nd", 1), Slot("1st", 3),
            };
        }

        int bracket = groupCount <= 8 ? 16 : 32;
        var list = new List<KnockoutPairingSlotDto>();

        // أولاً: 1st من كل مجموعة (بحد أقصى حجم الـ bracket)
        for (int g = 1; g <= groupCount && list.Count < bracket; g++) list.Add(Slot("1st", g));
        // بعدها: 2nd من كل مجموعة
        for (int g = 1; g <= groupCount && list.Count < bracket; g++) list.Add(Slot("2nd", g));
        // باقي الـ bracket: BYE
        while (list.Count < bracket) list.Add(Slot("BYE", 0));
        return list;
    }

    private async Task CompleteWalkoverAsync(Match match, Guid winnerId, string reason)
    {
        if (match.Result is null)
        {
            match.Result = new MatchResult { Id = Guid.NewGuid(), MatchId = match.Id };
            _db.MatchResults.Add(match.Result);
        }

        var winnerPlayer = match.Players.FirstOrDefault(p => p.PlayerProfileId == winnerId);
        match.Result.WinnerPlayerProfileId = winnerId;
        match.Result.Score = reason;
        match.Result.SetsWonSide1 = winnerPlayer?.Side == 1 ? 1 : 0;
        match.Result.SetsWonSide2 = winnerPlayer?.Side == 2 ? 1 : 0;
        match.Result.CompletedAt = DateTime.UtcNow;
        match.Status = MatchStatus.Completed;

        await AdvanceWinnerAsync(match, winnerId);
    }

    private async Task<ApiResponse<IEnumerable<MatchDto>>> ListDrawAsync(Guid tournamentId, Guid? eventId)
    {
        var query = _db.Matches.IncludeDetails()
            .Where(m => m.TournamentId == tournamentId && m.DrawStage != "");
        query = eventId is not null ? query.Where(m => m.EventId == eventId) : query.Where(m => m.EventId == null);

        await EnsurePlannedKnockoutVisibleAsync(tournamentId, eventId);

        var matches = await query.ToListAsync();
        matches = matches
            .OrderBy(m => m.DrawStage)
            .ThenBy(m => int.TryParse(m.GroupCode, out int gn) ? gn : int.MaxValue)
            .ThenBy(m => m.GroupCode)
            .ThenBy(m => m.BracketRound)
            .ThenBy(m => m.SlotIndex)
            .ToList();

        var playerNames = await BuildPlayerNameMapAsync(matches);

        var dtos = matches.Select(m => m.ToDto(playerNames)).ToList();
        await EnrichMatchPlayerAvatarsAsync(dtos);
        await ApplyDoublesTeamNamesAsync(tournamentId, dtos);

        // أسماء الأدوار المبكرة حسب مكان اللاعب في القرعة بدل "Round 1/2/3" العام.
        await ApplyKnockoutSlotLabelsAsync(tournamentId, eventId, dtos);

        return ApiResponse<IEnumerable<MatchDto>>.Ok(dtos);
    }
}
