/*
 * Serves player profiles and the leaderboard under api/Players. With no class-level attribute,
 * listings, single profiles and the leaderboard are anonymous, while own-profile actions require
 * sign-in. Anonymous actions still pass the caller id, which is null without a NameIdentifier
 * claim. Updates also send the primary role from GetUserRole alongside the caller id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.Players;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class PlayersController : ControllerBase
{
    private readonly IPlayerService _playerService;

    public PlayersController(IPlayerService playerService)
    {
        _playerService = playerService;
    }

    /// <summary>
    /// For an anonymous caller GetUserId returns null, and that null reaches the service; paging
    /// defaults to page 1 of 20.
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> GetAll([FromQuery] int page = 1, [FromQuery] int pageSize = 20, [FromQuery] string? search = null)
        => (await _playerService.GetPlayersAsync(page, pageSize, User.GetUserId(), search)).ToActionResult(this);

    [HttpGet("{id:guid}")]
    [AllowAnonymous]
    public async Task<IActionResult> GetById(Guid id)
        => (await _playerService.GetPlayerByIdAsync(id, User.GetUserId())).ToNotFoundResult(this);

    [HttpGet("me")]
    [Authorize]
    public async Task<IActionResult> GetMine()
        => (await _playerService.GetPlayerByUserIdAsync(User.GetUserId()!)).ToNotFoundResult(this);

    [HttpPost]
    [Authorize]
    public async Task<IActionResult> Create([FromBody] CreatePlayerProfileRequest request)
        => (await _playerService.CreateProfileAsync(request, User.GetUserId()!)).ToActionResult(this);

    [HttpPut("{id:guid}")]
    [Authorize]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdatePlayerProfileRequest request)
        => (await _playerService.UpdateProfileAsync(id, request, User.GetUserId()!, User.GetUserRole())).ToActionResult(this);

    /// <summary>
    /// The literal "leaderboard" and "me" segments do not clash with {id:guid}, because that
    /// constraint only matches Guids.
    /// </summary>
    [HttpGet("leaderboard")]
    [AllowAnonymous]
    public async Task<IActionResult> GetLeaderboard([FromQuery] int page = 1, [FromQuery] int pageSize = 20)
        => (await _playerService.GetLeaderboardAsync(page, pageSize)).ToActionResult(this);
}
