/*
 * Runs tournament predictions under api/Predictions. Anonymous callers can list open tournaments
 * and their players and entries, and signed-in users create and read their own predictions. Admin
 * manages entries, external predictions, the admin views and finalization. Every result passes
 * through ControllerExtensions, and only the single-prediction lookup maps failure to 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.Predictions;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class PredictionsController : ControllerBase
{
    private readonly IPredictionService _predictionService;

    public PredictionsController(IPredictionService predictionService)
    {
        _predictionService = predictionService;
    }

    /// <summary>
    /// The caller id is passed even on anonymous requests, where it is null.
    /// </summary>
    [HttpGet("tournaments")]
    [AllowAnonymous]
    public async Task<IActionResult> GetOpenTournaments([FromQuery] string? lang = null)
        => (await _predictionService.GetOpenTournamentsAsync(User.GetUserId(), lang)).ToActionResult(this);

    [HttpGet("tournaments/{id:guid}/players")]
    [AllowAnonymous]
    public async Task<IActionResult> GetTournamentPlayers(Guid id)
        => (await _predictionService.GetTournamentPlayersAsync(id)).ToActionResult(this);

    /// <summary>
    /// category is an optional raw-string query filter that is null when omitted.
    /// </summary>
    [HttpGet("tournaments/{id:guid}/entries")]
    [AllowAnonymous]
    public async Task<IActionResult> GetTournamentEntries(Guid id, [FromQuery] string? category = null)
        => (await _predictionService.GetTournamentEntriesAsync(id, category)).ToActionResult(this);

    /// <summary>
    /// The trailing admin segment makes this a separate route from the anonymous entries listing
    /// under the same tournament prefix.
    /// </summary>
    [HttpGet("tournaments/{id:guid}/entries/admin")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> GetTournamentEntriesForAdmin(Guid id)
        => (await _predictionService.GetTournamentEntriesForAdminAsync(id)).ToActionResult(this);

    [HttpGet("tournaments/{id:guid}/admin")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> GetTournamentPredictionsForAdmin(Guid id)
        => (await _predictionService.GetTournamentPredictionsForAdminAsync(id)).ToActionResult(this);

    [HttpPost("tournaments/{id:guid}/entries")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> CreateEntry(Guid id, [FromBody] CreatePredictionEntryRequest request)
        => (await _predictionService.CreatePredictionEntryAsync(id, request)).ToActionResult(this);

    /// <summary>
    /// The acting admin's id is passed without a null assertion, so the service receives it as a
    /// nullable value.
    /// </summary>
    [HttpPost("external")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> CreateExternal([FromBody] CreateExternalPredictionRequest request)
        => (await _predictionService.CreateExternalPredictionAsync(request, User.GetUserId())).ToActionResult(this);

    [HttpDelete("entries/{entryId:guid}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteEntry(Guid entryId)
        => (await _predictionService.DeletePredictionEntryAsync(entryId)).ToActionResult(this);

    /// <summary>
    /// The prediction is created for the caller from the NameIdentifier claim; the ! only silences
    /// the nullable warning.
    /// </summary>
    [HttpPost]
    [Authorize]
    public async Task<IActionResult> Create([FromBody] CreatePredictionRequest request)
        => (await _predictionService.CreatePredictionAsync(request, User.GetUserId()!)).ToActionResult(this);

    [HttpGet("mine")]
    [Authorize]
    public async Task<IActionResult> GetMine()
        => (await _predictionService.GetUserPredictionsAsync(User.GetUserId()!)).ToActionResult(this);

    /// <summary>
    /// The caller id goes along with the prediction id, and a failure maps to 404.
    /// </summary>
    [HttpGet("{id:guid}")]
    [Authorize]
    public async Task<IActionResult> GetById(Guid id)
        => (await _predictionService.GetPredictionByIdAsync(id, User.GetUserId()!)).ToNotFoundResult(this);

    /// <summary>
    /// Both champion ids are optional query Guids; either, both or neither may be supplied, and any
    /// that are omitted arrive as null.
    /// </summary>
    [HttpPost("tournaments/{id:guid}/finalize")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Finalize(Guid id, [FromQuery] Guid? championPlayerProfileId = null, [FromQuery] Guid? championEntryId = null)
        => (await _predictionService.FinalizeTournamentPredictionsAsync(id, championPlayerProfileId, championEntryId)).ToActionResult(this);
}
