/*
 * Schedules and labels knockout draws using each event's stored order-of-play JSON, which every
 * path reads through KnockoutOrderOfPlayDefaults.Deserialize. ApplyKnockoutSlotLabelsAsync turns
 * the pairing list into first-round side labels. SyncOpenFirstRoundSlotsAsync places group
 * qualifiers into open first-round matches. TryApplyOrderOfPlayAsync chooses between court
 * placement, applying the manual sheet and creating sheet matches. The public save, preset and
 * apply methods check organizer access, store or reuse the JSON, then call
 * TryApplyOrderOfPlayAsync with force set. Legs of a team match share their parent's labels and
 * keep a TeamRestGapMinutes gap between start times.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

public partial class MatchService : IMatchService
{
    /// <summary>
    /// Writes labels onto the given DTOs in place and returns early, leaving them unchanged, when
    /// there is no event id or the pairing list is missing or empty.
    /// </summary>
    private async Task ApplyKnockoutSlotLabelsAsync(Guid tournamentId, Guid? eventId, List<MatchDto> dtos)
    {
        if (eventId is not { } eid) return;
        // Filtering on tournamentId too means an event from another tournament yields null and so
        // no labels.
        var ev = await _db.TournamentEvents.AsNoTracking().FirstOrDefaultAsync(e => e.Id == eid && e.TournamentId == tournamentId);
        var slots = KnockoutOrderOfPlayDefaults.Deserialize(ev?.OrderOfPlayJson)?.Pairing;
        if (slots == null || slots.Count == 0) return;
        // The negated comparison keeps round 1 and below and also matches whose BracketRound is
        // null, because a lifted comparison with null is false.
        foreach (var m in dtos.Where(x => x.DrawStage == "knockout" && !(x.BracketRound > 1)))
        {
            // Each first-round match uses two consecutive pairing entries. For example, SlotIndex
            // 3 reads slots[6] for side 1 and slots[7] for side 2, and an index past the list end
            // leaves that label untouched.
            var i1 = m.SlotIndex * 2;
            var i2 = i1 + 1;
            if (i1 < slots.Count) m.Side1Label = PairingSlotLabel(slots[i1]);
            if (i2 < slots.Count) m.Side2Label = PairingSlotLabel(slots[i2]);
        }
    }

    /// <summary>
    /// Compares the kind case-insensitively after trimming. A null or unknown kind gives an empty
    /// label, and a seeded entry leaves out the number when Seed is null or not positive.
    /// </summary>
    private static string PairingSlotLabel(KnockoutPairingSlotDto slot)
    {
        var kind = (slot.Kind ?? "").Trim();
        if (kind.Equals("BYE", StringComparison.OrdinalIgnoreCase)) return "Bye";
        if (kind.Equals("1st", StringComparison.OrdinalIgnoreCase))
            return $"أول مجموعة {slot.Group}";
        if (kind.Equals("2nd", StringComparison.OrdinalIgnoreCase))
            return $"ثاني مجموعة {slot.Group}";
        if (kind.Equals("seeded", StringComparison.OrdinalIgnoreCase) || kind.Equals("seed", StringComparison.OrdinalIgnoreCase))
            return slot.Seed is > 0 ? $"مصنّف {slot.Seed}" : "مصنّف";
        return "";
    }

    /// <summary>After each group match saves, placeholder IDs become real winners (1st/2nd).</summary>
    private async Task SyncOpenFirstRoundSlotsAsync(Guid tournamentId, Guid? eventId, List<Match> activeGroupMatches)
    {
        // Stays null without an event id, so qualifiers are computed with no pairing and a bracket
        // size of 0.
        DorlaLio.Application.DTOs.Matches.KnockoutOrderOfPlayDto? order = null;
        if (eventId is { } eid)
        {
            var ev = await _db.TournamentEvents.AsNoTracking()
                .FirstOrDefaultAsync(e => e.Id == eid && e.TournamentId == tournamentId);
            order = KnockoutOrderOfPlayDefaults.Deserialize(ev?.OrderOfPlayJson);
        }

        // Only groups whose every match is Completed count. Matches without a GroupCode share the
        // "?" bucket, so one unfinished code-less match holds back all of them.
        var completedGroupMatches = activeGroupMatches
            .GroupBy(m => m.GroupCode ?? "?")
            .Where(g => g.All(m => m.Status == MatchStatus.Completed))
            .SelectMany(g => g)
            .ToList();

        var qualifiers = ComputeGroupQualifiers(
            completedGroupMatches,
            order?.Pairing,
            order?.BracketSize ?? 0);
        // Nothing is written until at least one group has finished.
        if (qualifiers.Count == 0)
            return;

        var firstRound = _db.Matches
            .Include(m => m.Players)
            .Where(m => m.TournamentId == tournamentId
                && m.DrawStage == "knockout"
                && m.BracketRound == 1);
        // A null eventId selects only knockout matches that have no event, not the matches of
        // every event.
        firstRound = eventId.HasValue
            ? firstRound.Where(m => m.EventId == eventId)
            : firstRound.Where(m => m.EventId == null);
        var firstRoundMatches = await firstRound.ToListAsync();

        foreach (var match in firstRoundMatches)
        {
            // Completed matches keep their players even if the standings change afterwards.
            if (match.Status == MatchStatus.Completed)
                continue;

            // Uses the same two-per-match layout as the labels: a match needs both
            // qualifiers[2*SlotIndex] and the entry after it, or it is skipped whole.
            var slotIndex = match.SlotIndex * 2;
            if (slotIndex + 1 >= qualifiers.Count)
                continue;

            var (p1, seed1) = qualifiers[slotIndex];
            var (p2, seed2) = qualifiers[slotIndex + 1];

            await SetOpenSideAsync(match, 1, p1, seed1);
            await SetOpenSideAsync(match, 2, p2, seed2);
        }

        // Saves the side changes first so that CompleteKnockoutByesAsync reads the updated
        // players.
        await _db.SaveChangesAsync();
        await CompleteKnockoutByesAsync(tournamentId, eventId);
    }

    /// <summary>
    /// Works on the first player found on the side. Guid.Empty clears the side. The same player
    /// only gets a refreshed seed, and a different player replaces the old row with a new Active
    /// one. All changes are tracked only, and the caller saves them.
    /// </summary>
    private async Task SetOpenSideAsync(Match match, int side, Guid playerId, int? seed)
    {
        var existing = match.Players.FirstOrDefault(p => p.Side == side);

        if (playerId == Guid.Empty)
        {
            if (existing != null)
                _db.MatchPlayers.Remove(existing);
            return;
        }

        if (existing != null && existing.PlayerProfileId == playerId)
        {
            existing.Seed = seed;
            return;
        }

        if (existing != null)
            _db.MatchPlayers.Remove(existing);

        match.Players.Add(new MatchPlayer
        {
            Id = Guid.NewGuid(),
            MatchId = match.Id,
            PlayerProfileId = playerId,
            Side = side,
            Seed = seed,
            Availability = "Active"
        });
        await Task.CompletedTask;
    }

    /// <summary>
    /// Runs the access check first. Winner placements are then propagated before the draw is
    /// listed, so the response reflects the sync.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<MatchDto>>> SyncKnockoutAdvancementAsync(
        Guid tournamentId, Guid? eventId, string? userId, string? userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Access denied.");

        await SyncKnockoutWinnerPlacementsAsync(tournamentId, eventId);
        return await ListDrawAsync(tournamentId, eventId);
    }

    public async Task<ApiResponse<KnockoutOrderOfPlayDto>> GetOrderOfPlayAsync(
        Guid tournamentId, Guid eventId, string? userId, string? userRole)
    {
        var tournament = await _db.Tournaments.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == tournamentId);
        if (tournament == null)
            return ApiResponse<KnockoutOrderOfPlayDto>.Fail("البطولة غير موجودة.");

        // Staff status needs a non-blank user id and role plus organizer access. Anonymous callers
        // fall through to the public visibility rule.
        var isStaff = !string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(userRole)
            && await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole);

        // Non-staff may read only when the tournament is neither Draft nor Cancelled and is not an
        // external prediction.
        var canPlayerView = tournament.Status is not (TournamentStatus.Draft or TournamentStatus.Cancelled)
            && !tournament.IsExternalPrediction;
        if (!isStaff && !canPlayerView)
            return ApiResponse<KnockoutOrderOfPlayDto>.Fail("Access denied.");

        var ev = await _db.TournamentEvents.AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
        if (ev == null)
            return ApiResponse<KnockoutOrderOfPlayDto>.Fail("المسابقة غير موجودة.");

        // A stored sheet goes to any permitted reader. Only staff receive an inferred default when
        // nothing has been stored.
        var dto = KnockoutOrderOfPlayDefaults.Deserialize(ev.OrderOfPlayJson);
        if (dto != null)
            return ApiResponse<KnockoutOrderOfPlayDto>.Ok(dto);

        if (!isStaff)
            return ApiResponse<KnockoutOrderOfPlayDto>.Fail("ترتيب المباريات غير متاح بعد.");

        // The default is inferred from the number of distinct group codes in this event's group
        // stage.
        var groupCount = await _db.Matches.AsNoTracking()
            .Where(m => m.TournamentId == tournamentId && m.EventId == eventId && m.DrawStage == "group")
            .Select(m => m.GroupCode)
            .Distinct()
            .CountAsync();

        return ApiResponse<KnockoutOrderOfPlayDto>.Ok(KnockoutOrderOfPlayDefaults.InferFromGroupCount(groupCount));
    }

    public async Task<ApiResponse<KnockoutOrderOfPlayDto>> SaveOrderOfPlayAsync(
        Guid tournamentId, Guid eventId, KnockoutOrderOfPlayDto dto, string? userId, string? userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<KnockoutOrderOfPlayDto>.Fail("Access denied.");

        // Loaded tracked because its OrderOfPlayJson is written back and saved below.
        var ev = await _db.TournamentEvents.FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
        if (ev == null)
            return ApiResponse<KnockoutOrderOfPlayDto>.Fail("المسابقة غير موجودة.");

        // Normalizes before serializing: a blank preset becomes "custom" and null lists become
        // empty, so later readers of Slots and Cells get lists.
        dto.Preset = string.IsNullOrWhiteSpace(dto.Preset) ? "custom" : dto.Preset.Trim();
        dto.Slots ??= new List<KnockoutOrderOfPlaySlotDto>();
        dto.Cells ??= new List<OrderOfPlayCellDto>();

        ev.OrderOfPlayJson = KnockoutOrderOfPlayDefaults.Serialize(dto);
        await _db.SaveChangesAsync();

        // TryApplyOrderOfPlayAsync with force repeats this same build whenever pairing is
        // non-empty, so the build runs twice on save.
        if (dto.Pairing is { Count: > 0 })
            await TryAutoBuildKnockoutFromGroupsAsync(tournamentId, eventId);

        var (applied, applyMsg) = await TryApplyOrderOfPlayAsync(tournamentId, eventId, force: true);
        // A failed apply that carries a message fails the response even though the JSON is already
        // saved. A failure without a message, such as an automatic sheet, still reports success.
        if (!applied && applyMsg != null)
            return ApiResponse<KnockoutOrderOfPlayDto>.Fail(applyMsg);
        var msg = applied && !string.IsNullOrWhiteSpace(applyMsg)
            ? "تم حفظ Order of Play. " + applyMsg
            : "تم حفظ مواعيد Order of Play.";

        // Re-reads untracked so the reply is the JSON as stored after the apply steps. It falls
        // back to the submitted dto if that JSON no longer deserializes.
        ev = await _db.TournamentEvents.AsNoTracking().FirstAsync(e => e.Id == eventId);
        var saved = KnockoutOrderOfPlayDefaults.Deserialize(ev.OrderOfPlayJson) ?? dto;
        return ApiResponse<KnockoutOrderOfPlayDto>.Ok(saved, msg);
    }

    public async Task<ApiResponse<KnockoutOrderOfPlayDto>> ApplyOrderOfPlayPresetAsync(
        Guid tournamentId, Guid eventId, string preset, string? userId, string? userRole)
    {
        var dto = KnockoutOrderOfPlayDefaults.ForPreset(preset);
        var tournament = await _db.Tournaments.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == tournamentId);
        if (tournament != null)
        {
            // Uses the tournament's end day, or the start day plus one when EndDate is the default
            // value.
            var endDay = tournament.EndDate != default
                ? tournament.EndDate.Date
                : tournament.StartDate.Date.AddDays(1);
            dto.KnockoutDate = endDay.ToString("yyyy-MM-dd");
        }
        // The organizer access check happens inside SaveOrderOfPlayAsync.
        return await SaveOrderOfPlayAsync(tournamentId, eventId, dto, userId, userRole);
    }

    public async Task<ApiResponse<IEnumerable<MatchDto>>> ApplyOrderOfPlayAsync(
        Guid tournamentId, Guid? eventId, string? userId, string? userRole)
    {
        if (!await OrganizerAuthorization.CanAccessTournamentAsync(_db, tournamentId, userId, userRole))
            return ApiResponse<IEnumerable<MatchDto>>.Fail("Access denied.");

        // force: true skips the requirement that knockout matches already exist.
        var (applied, msg) = await TryApplyOrderOfPlayAsync(tournamentId, eventId, force: true);
        if (!applied)
            return ApiResponse<IEnumerable<MatchDto>>.Fail(msg ?? "تعذر تطبيق المواعيد.");

        return await ListDrawAsync(tournamentId, eventId);
    }

    /// <summary>
    /// Maps a manual grid onto the legs of team matches. Each distinct positive cell Round is one
    /// sheet round, taken in ascending order, and its position ri is knockout round ri+1. Slots and
    /// Cells are dereferenced without null checks.
    /// </summary>
    private async Task<(bool Applied, string? Message)> ApplyManualOrderSheetAsync(
        Guid tournamentId, Guid eventId, KnockoutOrderOfPlayDto dto)
    {
        var slots = dto.Slots!;
        var cells = dto.Cells!;
        var rounds = cells.Select(c => c.Round).Where(r => r > 0).Distinct().OrderBy(r => r).ToList();
        if (rounds.Count == 0)
            return (true, "لا توجد خانات على Order of Play.");

        // ToDictionary throws if two cells share the same Round and Column.
        var byCoord = cells.ToDictionary(c => (c.Round, c.Column), c => c);

        // Tracked, because leg times change here and are saved at the end. Each group holds the
        // knockout legs of one parent team match.
        var byTeam = await _db.Matches
            .Where(m => m.TournamentId == tournamentId && m.EventId == eventId
                && m.DrawStage == "knockout" && m.TeamParticipationMatchId != null)
            .GroupBy(m => m.TeamParticipationMatchId!.Value)
            .ToListAsync();

        // Parents are read untracked, only for their names and players. Label writes go through
        // SetTeamLabelsAsync, which loads a tracked copy.
        var parents = await _db.Matches.AsNoTracking()
            .Include(m => m.Players)
            .Where(m => m.TournamentId == tournamentId && m.EventId == eventId && m.DrawStage == "team_participation")
            .ToDictionaryAsync(m => m.Id);
        var labeled = new HashSet<Guid>();

        for (var ri = 0; ri < rounds.Count; ri++)
        {
            var br = rounds[ri];
            var knockoutRound = ri + 1;
            // Takes the teams with a leg in this knockout round, counting a null round as 1,
            // ordered by their lowest leg SlotIndex. Column col then maps to the col-th team.
            var roundTeams = byTeam
                .Select(g => new { ParentId = g.Key, Legs = g.ToList() })
                .Where(t => t.Legs.Any(l => (l.BracketRound ?? 1) == knockoutRound))
                .OrderBy(t => t.Legs.Min(l => l.SlotIndex))
                .ToList();

            // Sheet round ri allows (ri+1)*2 columns, so 2 in the first and 4 in the second, also
            // capped by the Slots count.
            var colCount = (ri + 1) * 2;
            for (var col = 0; col < colCount && col < slots.Count; col++)
            {
                if (!byCoord.TryGetValue((br, col), out var cell))
                    continue;
                // The comparison is case-sensitive, and any other kind is treated as a bye.
                var kind = cell.Kind == "match" || cell.Kind == "placeholder" || cell.Kind == "bye" ? cell.Kind : "bye";
                if (col >= roundTeams.Count)
                    continue;
                var team = roundTeams[col];
                var legs = team.Legs.OrderBy(l => l.SlotIndex).ToList();

                // A placeholder clears start times but keeps ScheduledAt and sets no labels, so
                // the team falls to the default naming below.
                if (kind == "placeholder")
                {
                    foreach (var leg in legs)
                        leg.StartTime = null;
                    continue;
                }

                // A bye clears the leg start times and labels side one with its name plus Bye.
                // When the parent is missing it uses a round-column position label instead.
                if (kind == "bye")
                {
                    foreach (var leg in legs)
                        await ClearMatchScheduleAsync(leg);
                    var parent = parents.GetValueOrDefault(team.ParentId);
                    var label = parent == null
                        ? $"طرف علوي ج{br}-{col + 1}"
                        : $"{TeamName(parent, MatchSide.One)} Bye";
                    await SetTeamLabelsAsync(team.ParentId,
                        side1Display: label,
                        side2Display: "Bye",
                        side1Guest: label,
                        side2Guest: "Bye");
                    labeled.Add(team.ParentId);
                    continue;
                }

                // A match cell needs a code and a parsable time. The first bad cell returns before
                // the final SaveChangesAsync, so no leg changes are stored.
                if (string.IsNullOrWhiteSpace(cell.MatchCode) ||
                    !DateTime.TryParse(cell.ScheduledAt, out var when))
                    return (false, $"موعد غير صالح في ج{br}-{col + 1}.");

                var code = cell.MatchCode.Trim();
                // The code must equal one of this team's legs, ignoring case. A team with no legs
                // passes with leg1 null and only gets labels.
                var leg1 = legs.FirstOrDefault(l => string.Equals(l.CodeMatch, code, StringComparison.OrdinalIgnoreCase));
                if (leg1 == null && legs.Count > 0)
                    return (false, $"المباراة {code} غير مرتبطة بمواجهة فرق في ج{br}-{col + 1}.");

                // Anchoring requires the code to name the team's lowest-SlotIndex leg, or the team
                // to have at most one leg. If at most one leg is already started, every leg from
                // the anchor on is re-timed.
                var canAnchorHere = leg1 != null
                    && (legs.Count <= 1 || string.Equals(
                        leg1.CodeMatch, legs.OrderBy(l => l.SlotIndex).First().CodeMatch, StringComparison.OrdinalIgnoreCase));
                var rebuildAll = canAnchorHere && legs.Count(l => l.StartTime != null) <= 1;

                if (rebuildAll)
                {
                    await ReschedulePairedLegsForTeamAsync(team.ParentId, leg1!, when);
                }
                else if (leg1 != null)
                {
                    // Otherwise only the named leg moves, and only if it is at least
                    // TeamRestGapMinutes from every other started leg of the team.
                    if (!await ValidateTeamRestAsync(tournamentId, eventId, leg1.SlotIndex,
                            team.ParentId, when, leg1.Id))
                        return (false, $"لا يمكن ربط {code} هنا — فريق أقل من {TeamRestGapMinutes} دقيقة بين مواعيده.");
                    await ApplyMatchScheduleAsync(leg1, when);
                }

                // Registered sides show the team name with the sheet position, and sides without a
                // player get a short round tag.
                if (parents.TryGetValue(team.ParentId, out var match))
                {
                    await SetTeamLabelsAsync(team.ParentId,
                        side1Display: $"{TeamName(match, MatchSide.One)} (ج{br}-{col + 1})",
                        side2Display: $"{TeamName(match, MatchSide.Two)} (ج{br}-{col + 1})",
                        side1Guest: $"ف1 ج{br}",
                        side2Guest: $"ف2 ج{br}");
                    labeled.Add(team.ParentId);
                }
            }
        }

        // Teams that no cell labeled fall back to their parent's own side labels, passed as both
        // display and guest text.
        foreach (var t in byTeam)
        {
            var parent = parents.GetValueOrDefault(t.Key);
            if (parent == null || labeled.Contains(t.Key)) continue;
            await SetTeamLabelsAsync(
                t.Key,
                side1Display: TeamName(parent, MatchSide.One),
                side2Display: TeamName(parent, MatchSide.Two),
                side1Guest: TeamName(parent, MatchSide.One),
                side2Guest: TeamName(parent, MatchSide.Two));
        }

        // Must save before refreshing, because RefreshVisibleTeamLabelsAsync reads the parents
        // from the database untracked.
        await _db.SaveChangesAsync();
        await RefreshVisibleTeamLabelsAsync(tournamentId, eventId);
        return (true, $"تم تطبيق شيت Order of Play ({rounds.Count} جولة).");
    }

    /// <summary>
    /// This overload without force discards the result and applies only when knockout matches
    /// already exist.
    /// </summary>
    private async Task TryApplyOrderOfPlayAsync(Guid tournamentId, Guid? eventId)
    {
        await TryApplyOrderOfPlayAsync(tournamentId, eventId, force: false);
    }

    private async Task<(bool Applied, string? Message)> TryApplyOrderOfPlayAsync(
        Guid tournamentId, Guid? eventId, bool force)
    {
        // Returns (false, null) when there is no event, no stored sheet or an automatic sheet, and
        // callers treat that as nothing to apply.
        if (eventId == null) return (false, null);
        var ev = await _db.TournamentEvents.FirstOrDefaultAsync(e => e.Id == eventId && e.TournamentId == tournamentId);
        var dto = KnockoutOrderOfPlayDefaults.Deserialize(ev?.OrderOfPlayJson);
        if (dto == null || dto.IsAutomatic)
            return (false, null);

        if (!force)
        {
            var koCount = await _db.Matches.CountAsync(m =>
                m.TournamentId == tournamentId && m.EventId == eventId && m.DrawStage == "knockout");
            if (koCount == 0) return (false, null);
        }

        if (force && dto.Pairing is { Count: > 0 })
            await TryAutoBuildKnockoutFromGroupsAsync(tournamentId, eventId);

        await EnsureFullKnockoutTreeAsync(tournamentId, eventId, DateTime.UtcNow);

        // Dispatch order: cells bound to match ids go to court placement, otherwise a sheet with
        // matches is applied to legs, otherwise sheet matches are created.
        if (dto.Cells.Any(c => c.MatchId != null))
            return await PlaceKnockoutOrderOfPlayOnCourtsAsync(tournamentId, eventId.Value, dto);

        if (ManualOrderSheet.HasAnyMatches(dto))
            return await ApplyManualOrderSheetAsync(tournamentId, eventId.Value, dto);

        return await CreateManualOrderSheetMatchesAsync(tournamentId, eventId, force);
    }

    /// <summary>Creates knockout bracket placeholders early (empty pairs only).</summary>
    private async Task EnsureFullKnockoutTreeAsync(Guid tournamentId, Guid? eventId, DateTime when)
    {
        // The matches are tracked and the new player rows are not saved here. They persist with
        // the context's next SaveChangesAsync.
        var koMatches = await _db.Matches
            .Include(m => m.Players)
            .Where(m => m.TournamentId == tournamentId
                && m.EventId == eventId
                && m.DrawStage == "knockout")
            .ToListAsync();

        // DistinctBy keeps the first match for each code, so duplicate codes cannot make
        // ToDictionary throw.
        var idByCode = koMatches.DistinctBy(m => m.CodeMatch).ToDictionary(m => m.CodeMatch, m => m.Id);
        foreach (var match in koMatches)
        {
            // Only matches with no players get feeder links, and a match with any player is left
            // as it is.
            if (match.Players.Count > 0)
                continue;

            // Side 1 is fed by the match coded "<code>-A" and side 2 by "<code>-B". For example,
            // code F looks up F-A and F-B, and a missing feeder leaves that side empty.
            foreach (var (slot, code) in new[] { (1, $"{match.CodeMatch}-A"), (2, $"{match.CodeMatch}-B") })
            {
                if (!idByCode.TryGetValue(code, out var feedId))
                    continue;
                match.Players.Add(new MatchPlayer
                {
                    Id = Guid.NewGuid(),
                    MatchId = match.Id,
                    PlayerProfileId = Guid.Empty,
                    Side = slot,
                    WinnerFromMatchId = feedId
                });
            }
        }
    }

    private const int TeamRestGapMinutes = 30;

    /// <summary>
    /// A null label falls back to a team name built from the side's integer value.
    /// </summary>
    private static string TeamName(Match parent, MatchSide side) =>
        (side == MatchSide.One ? parent.Side1Label : parent.Side2Label) ?? $"فريق {(int)side}";

    /// <summary>
    /// A side with a real profile id gets the display text. A side that is empty or has no player
    /// gets the guest text. Changes are tracked, and the caller saves.
    /// </summary>
    private async Task SetTeamLabelsAsync(Guid parentId, string side1Display, string side2Display, string side1Guest, string side2Guest)
    {
        var parent = await _db.Matches.Include(m => m.Players).FirstOrDefaultAsync(m => m.Id == parentId);
        if (parent == null) return;
        parent.Side1Label = parent.Players.Any(p => p.Side == 1 && p.PlayerProfileId != Guid.Empty) ? side1Display : side1Guest;
        parent.Side2Label = parent.Players.Any(p => p.Side == 2 && p.PlayerProfileId != Guid.Empty) ? side2Display : side2Guest;
    }

    /// <summary>
    /// Copies each parent's current labels onto every leg that points at it, then saves. Legs whose
    /// parent is not found keep their labels.
    /// </summary>
    private async Task RefreshVisibleTeamLabelsAsync(Guid tournamentId, Guid eventId)
    {
        var legs = await _db.Matches
            .Where(m => m.TournamentId == tournamentId && m.EventId == eventId && m.TeamParticipationMatchId != null)
            .ToListAsync();
        var parentIds = legs.Select(l => l.TeamParticipationMatchId!.Value).Distinct().ToList();
        var parents = await _db.Matches.AsNoTracking().Where(m => parentIds.Contains(m.Id)).ToDictionaryAsync(m => m.Id);
        foreach (var leg in legs.Where(l => parents.ContainsKey(l.TeamParticipationMatchId!.Value)))
        {
            leg.Side1Label = parents[leg.TeamParticipationMatchId!.Value].Side1Label;
            leg.Side2Label = parents[leg.TeamParticipationMatchId!.Value].Side2Label;
        }
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Sets both ScheduledAt and StartTime. ClearMatchScheduleAsync resets only StartTime.
    /// </summary>
    private Task ApplyMatchScheduleAsync(Match leg, DateTime when)
    {
        leg.ScheduledAt = when;
        leg.StartTime = when;
        return Task.CompletedTask;
    }

    private Task ClearMatchScheduleAsync(Match leg)
    {
        leg.StartTime = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Re-times legs from the anchor onward in SlotIndex order, each TeamRestGapMinutes after the
    /// last. For example, an anchor at 18:00 puts the next legs at 18:30 and 19:00. Earlier legs
    /// keep their times, and an anchor that is not found starts from the first leg.
    /// </summary>
    private async Task ReschedulePairedLegsForTeamAsync(Guid parentId, Match anchor, DateTime when)
    {
        var legs = await _db.Matches.Where(m => m.TeamParticipationMatchId == parentId).OrderBy(m => m.SlotIndex).ToListAsync();
        var first = Math.Max(legs.FindIndex(l => l.Id == anchor.Id), 0);
        for (var i = first; i < legs.Count; i++)
            await ApplyMatchScheduleAsync(legs[i], when.AddMinutes((i - first) * TeamRestGapMinutes));
    }

    /// <summary>
    /// Compares against the team's other started legs in both directions. With 18:00 taken, 18:20
    /// fails and 18:30 passes, and no other started legs gives true.
    /// </summary>
    private async Task<bool> ValidateTeamRestAsync(Guid tournamentId, Guid eventId, int slotIndex, Guid parentId, DateTime when, Guid excludeMatchId)
    {
        var others = await _db.Matches.AsNoTracking()
            .Where(m => m.TournamentId == tournamentId && m.EventId == eventId && m.TeamParticipationMatchId == parentId
                && m.Id != excludeMatchId && m.StartTime != null)
            .Select(m => m.StartTime!.Value)
            .ToListAsync();
        return others.All(t => Math.Abs((t - when).TotalMinutes) >= TeamRestGapMinutes);
    }

    /// <summary>
    /// liveScoreNotifier is optional and may be stored as null.
    /// </summary>
    public MatchService(AppDbContext db, IPredictionService predictionService, UserManager<ApplicationUser> userManager, IFollowerNotifyService followerNotify, ILiveScoreNotifier? liveScoreNotifier = null)
    {
        _db = db;
        _predictionService = predictionService;
        _userManager = userManager;
        _followerNotify = followerNotify;
        _liveScoreNotifier = liveScoreNotifier;
    }

    public Task<ApiResponse<PagedResult<MatchDto>>> GetMatchesAsync(
        int page, int pageSize,
        Guid? tournamentId = null, Guid? eventId = null,
        string? search = null,
        MatchStatus? status = null,
        MatchStatus? excludeStatus = null,
        DateTime? fromDate = null, DateTime? toDate = null)
        => GetListAsync(tournamentId, eventId, status, page, pageSize, excludeStatus, search, fromDate, toDate);

    public async Task<ApiResponse<MatchDto>> GetMatchByIdAsync(Guid id)
    {
        var match = await DorlaLio.Infrastructure.Mapping.EntityMappers.IncludeDetails(_db.Matches).FirstOrDefaultAsync(m => m.Id == id);
        if (match == null) return ApiResponse<MatchDto>.Fail("Match not found.");
        // Draft, cancelled and external-prediction tournaments report "not found" rather than an
        // access error.
        if (match.Tournament.Status is TournamentStatus.Draft or TournamentStatus.Cancelled
            || match.Tournament.IsExternalPrediction)
            return ApiResponse<MatchDto>.Fail("Match not found.");

        // Player names are resolved first, then avatars and doubles team names are filled into the
        // single DTO.
        var playerNames = await BuildPlayerNameMapAsync(new[] { match });
        var dto = EntityMappers.ToDto(match, playerNames);
        await EnrichMatchPlayerAvatarsAsync(new[] { dto });
        await ApplyDoublesTeamNamesForMatchesAsync(new List<MatchDto> { dto });
        return ApiResponse<MatchDto>.Ok(dto);
    }
}
