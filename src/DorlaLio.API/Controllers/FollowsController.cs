/*
 * Lets a signed-in user list, add, remove and check follows of entities, always acting on the
 * caller's own id from the NameIdentifier claim. The kind of entity is a FavoriteEntityType bound
 * from the route. Every result goes through ControllerExtensions, so a failure returns 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.Profile;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Enums;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class FollowsController : ControllerBase
{
    private readonly IUserFollowService _followService;

    public FollowsController(IUserFollowService followService)
    {
        _followService = followService;
    }

    [HttpGet]
    public async Task<IActionResult> GetMine()
        => (await _followService.GetUserFollowsAsync(User.GetUserId()!)).ToActionResult(this);

    [HttpPost]
    public async Task<IActionResult> Follow([FromBody] FollowRequest request)
        => (await _followService.FollowAsync(User.GetUserId()!, request)).ToActionResult(this);

    /// <summary>
    /// The entityType segment binds from an enum name or number; a value that cannot bind is
    /// rejected with 400 by [ApiController] before the action runs.
    /// </summary>
    [HttpDelete("{entityType}/{entityId:guid}")]
    public async Task<IActionResult> Unfollow(FavoriteEntityType entityType, Guid entityId)
        => (await _followService.UnfollowAsync(User.GetUserId()!, entityType, entityId)).ToActionResult(this);

    [HttpGet("{entityType}/{entityId:guid}")]
    public async Task<IActionResult> IsFollowing(FavoriteEntityType entityType, Guid entityId)
        => (await _followService.IsFollowingAsync(User.GetUserId()!, entityType, entityId)).ToActionResult(this);
}
