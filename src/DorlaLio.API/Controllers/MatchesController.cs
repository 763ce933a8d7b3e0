/*
 * Exposes the match API over HTTP: listing and reading matches, editing them, recording or
 * clearing results, live scores, tournament draws, order of play, player replacement and
 * availability. Each action makes exactly one call to the injected match service, passing route,
 * query or body values plus, where needed, the caller's id and role, then turns the returned
 * result into an HTTP response. The controller holds no state of its own beyond that service, so
 * calls can arrive in any order. Reads are open to anonymous callers; every write requires the
 * Organizer or Admin role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Enums;

namespace DorlaLio.API.Controllers;

/// <summary>
/// With ApiController, a request body that fails model validation is answered with 400 before the
/// action runs, and the route template resolves to api/Matches.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class MatchesController : ControllerBase
{
    /// <summary>
    /// The only dependency; every action delegates to it.
    /// </summary>
    private readonly IMatchService _matchService;

    public MatchesController(IMatchService matchService)
    {
        _matchService = matchService;
    }

    /// <summary>
    /// All filters are optional and passed through as given, null included. Paging defaults to page
    /// 1 and size 10 and is not range-checked here, so zero or negative values reach the service
    /// unchanged. Enum filters bind from the query string by name or by number.
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> GetAll(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 10,
        [FromQuery] Guid? tournamentId = null,
        [FromQuery] Guid? eventId = null,
        [FromQuery] string? search = null,
        [FromQuery] MatchStatus? status = null,
        [FromQuery] MatchStatus? excludeStatus = null,
        [FromQuery] DateTime? fromDate = null,
        [FromQuery] DateTime? toDate = null)
    {
        // Arguments are positional, and status and excludeStatus share a type, so swapping them
        // would still compile but reverse the filter.
        var result = await _matchService.GetMatchesAsync(page, pageSize, tournamentId, eventId, search, status, excludeStatus, fromDate, toDate);
        return this.ToActionResult(result);
    }

    /// <summary>
    /// The guid constraint means a non-GUID segment such as api/Matches/abc matches no action here.
    /// </summary>
    [HttpGet("{id:guid}")]
    [AllowAnonymous]
    public async Task<IActionResult> GetById(Guid id)
    {
        var result = await _matchService.GetMatchByIdAsync(id);
        // Failures go through ToNotFoundResult; on success the whole result object, not only its
        // payload, is the 200 body.
        if (!result.Success) return this.ToNotFoundResult(result);
        return Ok(result);
    }

    /// <summary>
    /// A comma-separated Roles list admits a caller holding either role.
    /// </summary>
    [HttpPost]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> Create([FromBody] CreateMatchRequest request)
    {
        // The caller's id and role come from the request's claims and are forwarded on every
        // write.
        var result = await _matchService.CreateMatchAsync(request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpPut("{id:guid}")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateMatchRequest request)
    {
        var result = await _matchService.UpdateMatchAsync(id, request, User.GetUserId(), User.GetUserRole());
        if (!result.Success) return this.ToNotFoundResult(result);
        return Ok(result);
    }

    /// <summary>
    /// Shares the {id}/result path with ClearResult; only the HTTP verb selects between them.
    /// </summary>
    [HttpPost("{id:guid}/result")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> RecordResult(Guid id, [FromBody] RecordMatchResultRequest request)
    {
        var result = await _matchService.RecordResultAsync(id, request, User.GetUserId(), User.GetUserRole());
        if (!result.Success) return this.ToNotFoundResult(result);
        return Ok(result);
    }

    [HttpDelete("{id:guid}/result")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> ClearResult(Guid id)
    {
        var result = await _matchService.ClearResultAsync(id, User.GetUserId(), User.GetUserRole());
        if (!result.Success) return this.ToNotFoundResult(result);
        return Ok(result);
    }

    /// <summary>
    /// Uses the same failure and success handling as Update and RecordResult.
    /// </summary>
    [HttpPost("{id:guid}/live-score")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> UpdateLiveScore(Guid id, [FromBody] LiveScoreUpdateRequest request)
    {
        var result = await _matchService.UpdateLiveScoreAsync(id, request, User.GetUserId(), User.GetUserRole());
        if (!result.Success) return this.ToNotFoundResult(result);
        return Ok(result);
    }

    /// <summary>
    /// Draw routes live under the matches prefix, e.g. GET
    /// api/Matches/tournaments/{tournamentId}/draw; a missing eventId is passed as null.
    /// </summary>
    [HttpGet("tournaments/{tournamentId:guid}/draw")]
    [AllowAnonymous]
    public async Task<IActionResult> GetDraw(Guid tournamentId, [FromQuery] Guid? eventId = null)
    {
        var result = await _matchService.GetDrawAsync(tournamentId, eventId);
        return this.ToActionResult(result);
    }

    /// <summary>
    /// Same path as GetDraw; POST selects generation instead of reading.
    /// </summary>
    [HttpPost("tournaments/{tournamentId:guid}/draw")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> GenerateDraw(Guid tournamentId, [FromBody] GenerateDrawRequest request)
    {
        var result = await _matchService.GenerateDrawAsync(tournamentId, request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpPost("tournaments/{tournamentId:guid}/draw/entrants")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> EnrollDrawPlayers(Guid tournamentId, [FromBody] EnrollDrawPlayersRequest request)
    {
        var result = await _matchService.EnrollDrawPlayersAsync(tournamentId, request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    /// <summary>
    /// When the query string omits replaceExisting, it defaults to true, so a bare POST passes true
    /// to the service.
    /// </summary>
    [HttpPost("tournaments/{tournamentId:guid}/draw/knockout-from-groups")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> BuildKnockoutFromGroups(Guid tournamentId, [FromQuery] Guid? eventId = null, [FromQuery] bool replaceExisting = true)
    {
        var result = await _matchService.BuildKnockoutFromGroupsAsync(tournamentId, eventId, User.GetUserId(), User.GetUserRole(), replaceExisting);
        return this.ToActionResult(result);
    }

    [HttpPost("tournaments/{tournamentId:guid}/draw/sync-knockout")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> SyncKnockoutAdvancement(Guid tournamentId, [FromQuery] Guid? eventId = null)
    {
        var result = await _matchService.SyncKnockoutAdvancementAsync(tournamentId, eventId, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    /// <summary>
    /// Open to anonymous callers, yet the id and role read from User are still forwarded, so the
    /// service receives whatever identity the request carries, which may be none.
    /// </summary>
    [HttpGet("tournaments/{tournamentId:guid}/events/{eventId:guid}/order-of-play")]
    [AllowAnonymous]
    public async Task<IActionResult> GetOrderOfPlay(Guid tournamentId, Guid eventId)
    {
        var result = await _matchService.GetOrderOfPlayAsync(tournamentId, eventId, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    /// <summary>
    /// The body is the order-of-play DTO itself rather than a request wrapper, and the event comes
    /// from the route.
    /// </summary>
    [HttpPut("tournaments/{tournamentId:guid}/events/{eventId:guid}/order-of-play")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> SaveOrderOfPlay(Guid tournamentId, Guid eventId, [FromBody] KnockoutOrderOfPlayDto body)
    {
        var result = await _matchService.SaveOrderOfPlayAsync(tournamentId, eventId, body, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    /// <summary>
    /// The preset name is a free route string with no check here; it reaches the service exactly as
    /// sent.
    /// </summary>
    [HttpPost("tournaments/{tournamentId:guid}/events/{eventId:guid}/order-of-play/preset/{preset}")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> ApplyOrderOfPlayPreset(Guid tournamentId, Guid eventId, string preset)
    {
        var result = await _matchService.ApplyOrderOfPlayPresetAsync(tournamentId, eventId, preset, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    /// <summary>
    /// Takes no body; only the tournament and event from the route and the caller's identity are
    /// sent.
    /// </summary>
    [HttpPost("tournaments/{tournamentId:guid}/events/{eventId:guid}/order-of-play/apply")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> ApplyOrderOfPlay(Guid tournamentId, Guid eventId)
    {
        var result = await _matchService.ApplyOrderOfPlayAsync(tournamentId, eventId, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    /// <summary>
    /// Swap and place carry all their identifiers in the body, so their routes name no tournament
    /// or match.
    /// </summary>
    [HttpPost("draw/swap")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> SwapDraw([FromBody] SwapDrawSlotsRequest request)
    {
        var result = await _matchService.SwapDrawSlotsAsync(request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    [HttpPost("draw/place")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> PlaceDraw([FromBody] PlaceDrawSlotRequest request)
    {
        var result = await _matchService.PlaceDrawSlotAsync(request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    /// <summary>
    /// The tournament comes from the route while the players involved are in the body.
    /// </summary>
    [HttpPost("tournaments/{tournamentId:guid}/replace-player")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> ReplacePlayer(Guid tournamentId, [FromBody] ReplacePlayerInTournamentRequest request)
    {
        var result = await _matchService.ReplacePlayerInTournamentAsync(tournamentId, request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    /// <summary>
    /// Scoped to one match by its id; the availability details travel in the body.
    /// </summary>
    [HttpPost("{id:guid}/availability")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> SetAvailability(Guid id, [FromBody] SetAvailabilityRequest request)
    {
        var result = await _matchService.SetPlayerAvailabilityAsync(id, request, User.GetUserId(), User.GetUserRole());
        return this.ToActionResult(result);
    }

    /// <summary>
    /// Handles failure and success like GetById, so a failed delete goes through ToNotFoundResult.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> Delete(Guid id)
    {
        var result = await _matchService.DeleteMatchAsync(id, User.GetUserId(), User.GetUserRole());
        if (!result.Success) return this.ToNotFoundResult(result);
        return Ok(result);
    }
}
