using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Matches;

namespace DorlaLio.Application.Interfaces;

/// <summary>
/// Every mutating call takes userId and userRole as strings. Authorisation depends on callers
/// passing the authenticated identity, not values from the request body.
/// </summary>
public interface IMatchService
{
    /// <summary>
    /// Every filter is optional and independent. status and excludeStatus may both be set, and
    /// eventId narrows the results within a tournament.
    /// </summary>
    Task<ApiResponse<PagedResult<MatchDto>>> GetMatchesAsync(
        int page, int pageSize,
        Guid? tournamentId = null,
        Guid? eventId      = null,
        string? search     = null,
        DorlaLio.Domain.Enums.MatchStatus? status      = null,
        DorlaLio.Domain.Enums.MatchStatus? excludeStatus = null,
        DateTime? fromDate = null,
        DateTime? toDate   = null);
    Task<ApiResponse<MatchDto>> GetMatchByIdAsync(Guid id);
    Task<ApiResponse<MatchDto>> CreateMatchAsync(CreateMatchRequest request, string userId, string userRole);
    Task<ApiResponse<MatchDto>> UpdateMatchAsync(Guid id, UpdateMatchRequest request, string userId, string userRole);
    /// <summary>
    /// RecordResultAsync sets the final result. ClearResultAsync undoes it, and
    /// UpdateLiveScoreAsync changes only the score without touching status.
    /// </summary>
    Task<ApiResponse<MatchDto>> RecordResultAsync(Guid id, RecordMatchResultRequest request, string userId, string userRole);
    /// <summary>
    /// Clears a match's result: sets status back to ScheduledWithPlayers
    /// and wipes the score and winner. Used when the score was recorded on
    /// the wrong match.
    /// </summary>
    Task<ApiResponse<MatchDto>> ClearResultAsync(Guid id, string userId, string userRole);
    /// <summary>
    /// Updates only the score and current set for an in-progress match.
    /// Does not change the match status. Score is not validated (partial scores are normal mid-match).
    /// </summary>
    Task<ApiResponse<MatchDto>> UpdateLiveScoreAsync(Guid id, LiveScoreUpdateRequest request, string userId, string userRole);
    /// <summary>Hard-deletes a match and its stake lines.</summary>
    Task<ApiResponse<bool>> DeleteMatchAsync(Guid id, string userId, string userRole);

    // ── Draw generation (single-elimination) ──────────────────────────────
    Task<ApiResponse<IEnumerable<MatchDto>>> GenerateDrawAsync(
        Guid tournamentId, GenerateDrawRequest request, string userId, string userRole);

    /// <summary>
    /// Enrols the listed players into a Tournament with ticket refund.
    /// Used by "apply waitlist entries" (source=Waitlist) and "place from
    /// audit log" (source=AuditLog). Existing active enrolments are skipped.
    /// </summary>
    Task<ApiResponse<bool>> EnrollDrawPlayersAsync(
        Guid tournamentId, EnrollDrawPlayersRequest request,
        string userId, string userRole);

    /// <summary>
    /// Builds a single-elimination knockout draw from a (typically completed)
    /// group stage. Each group's top N seeds (per the event's
    /// AdvanceCountPerGroup, default 2) enter one knockout draw in a
    /// staggered cross-seed order: 1A 1B 2A 2B 1C 1D 2C 2D …, so a team only
    /// meets another from its own group once every other group has been
    /// matched against it. The knockout's FIRST round is the Round-of-N for
    /// the resulting bracket
    /// size: a 4-slot group produces 2 R16 matches (Round=16); 4
    /// qualifiers in a 2-slot group produce 2 SF matches (Round=4)
    /// with BYEs in R4/R8; direct QF pairings keep Round=4; real QF
    /// pairings keep Round=8.
    /// </summary>
    /// <param name="eventId">
    /// Optional event scope (multi-event tournaments). When set, ONLY that
    /// event's group matches are read; when null, every group match in the
    /// tournament is used. A tournament with several events each with its
    /// own groups needs this set, or the mixed group pools can't be parsed.
    /// </param>
    Task<ApiResponse<IEnumerable<MatchDto>>> BuildKnockoutFromGroupsAsync(
        Guid tournamentId, Guid? eventId, string userId, string userRole,
        bool replaceExisting = true);

    /// <summary>
    /// eventId is optional here and in ApplyOrderOfPlayAsync. The save, get and preset
    /// order-of-play calls require a non-null event id.
    /// </summary>
    Task<ApiResponse<IEnumerable<MatchDto>>> GetDrawAsync(Guid tournamentId, Guid? eventId = null);
    /// <summary>
    /// Swap and place both return the whole draw, so the caller can redraw the bracket from the
    /// response without a second fetch.
    /// </summary>
    Task<ApiResponse<IEnumerable<MatchDto>>> SwapDrawSlotsAsync(
        SwapDrawSlotsRequest request, string userId, string userRole);
    /// <summary>
    /// The acting user id and role are required here too, as for every other draw change.
    /// </summary>
    Task<ApiResponse<IEnumerable<MatchDto>>> PlaceDrawSlotAsync(
        PlaceDrawSlotRequest request, string userId, string userRole);

    /// <summary>
    /// Tournament-level replace used by the Waitlist tab. Promotes the
    /// chosen waitlist player into the knockout, cascading if that
    /// player already advanced. Blocks when the chosen player has
    /// played a decisive match.
    /// </summary>
    Task<ApiResponse<IEnumerable<MatchDto>>> ReplacePlayerInTournamentAsync(
        Guid tournamentId,
        ReplacePlayerInTournamentRequest request,
        string userId,
        string userRole);

    /// <summary>
    /// Toggles a player's interest in keeping a pending match (status =
    /// ScheduledPending / PendingConfirmation). When one or both parties
    /// have decided NOT to proceed, the match is cancelled (status =
    /// Cancelled, winner promoted to next round as WO); when both have
    /// confirmed interest, the match transitions to ScheduledWithPlayers.
    /// Partner players can act on behalf of their primary teammate (the
    /// path in the UI is "Remove from match" on the partnered card).
    /// </summary>
    Task<ApiResponse<MatchDto>> SetPlayerAvailabilityAsync(
        Guid matchId,
        SetAvailabilityRequest request,
        string userId,
        string userRole);

    // ── Order of play (scheduling) ──────────────────────────────────────────

    /// <summary>Saves the per-event draw order + start slot. Admin only.</summary>
    Task<ApiResponse<KnockoutOrderOfPlayDto>> SaveOrderOfPlayAsync(
        Guid tournamentId, Guid eventId, KnockoutOrderOfPlayDto dto, string userId, string userRole);

    /// <summary>
    /// Returns the bracket/order-of-play for one event: the persisted (or
    /// default sequential) draw order + start slot, and whether that order is
    /// still valid against the generated matches. Admin only.
    /// </summary>
    Task<ApiResponse<KnockoutOrderOfPlayDto>> GetOrderOfPlayAsync(
        Guid tournamentId, Guid eventId, string userId, string userRole);

    /// <summary>
    /// Generates a draw-order + start-slot preset ("leadersSeededShuffled")
    /// from what the tournament + event actually has, SAVES it as the event's
    /// bracket, and re-applies — one atomic server-side call (no race). Admin.
    /// </summary>
    Task<ApiResponse<KnockoutOrderOfPlayDto>> ApplyOrderOfPlayPresetAsync(
        Guid tournamentId, Guid eventId, string preset, string userId, string userRole);

    /// <summary>
    /// Applies the saved per-event order of play: recomputes each
    /// knockout match's Scheduled / DrawNo from the saved draw order +
    /// start slot. Cascades each slot's earliest round, writes code-(b)
    /// per the actual draw order, and cascades downstream slot dates
    /// from the immediate previous round. Admin only.
    /// </summary>
    Task<ApiResponse<IEnumerable<MatchDto>>> ApplyOrderOfPlayAsync(
        Guid tournamentId, Guid? eventId, string userId, string userRole);

    /// <summary>
    /// Idempotent reconciliation of inter-match advancement. For each winner:
    /// clears a stale advance-bye the real result proves wrong (DrawKind flipped from
    /// "advance" to real-result on readback); then, once the winner's sibling is also
    /// decided, resolves a true BYE or fills a genuine waiting slot. Returns the
    /// current (draw-kind-patched) knockout draw.
    /// </summary>
    Task<ApiResponse<IEnumerable<MatchDto>>> SyncKnockoutAdvancementAsync(
        Guid tournamentId, Guid? eventId, string userId, string userRole);
}
