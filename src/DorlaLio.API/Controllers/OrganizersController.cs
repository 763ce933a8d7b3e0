/*
 * Manages the organizer profile of the signed-in caller under api/Organizers. The comma-separated
 * role list admits a user who holds either Organizer or Admin. Each call passes the caller id from
 * the NameIdentifier claim, and reading one's own profile returns 404 when the service reports
 * failure.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.Organizers;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(Roles = "Organizer,Admin")]
public class OrganizersController : ControllerBase
{
    private readonly IOrganizerService _organizerService;

    public OrganizersController(IOrganizerService organizerService)
    {
        _organizerService = organizerService;
    }

    [HttpGet("me")]
    public async Task<IActionResult> GetMine()
        => (await _organizerService.GetProfileByUserIdAsync(User.GetUserId())).ToNotFoundResult(this);

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateOrganizerProfileRequest request)
        => (await _organizerService.CreateProfileAsync(request, User.GetUserId())).ToActionResult(this);

    /// <summary>
    /// The route id and the caller id both go to the service.
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateOrganizerProfileRequest request)
        => (await _organizerService.UpdateProfileAsync(id, request, User.GetUserId())).ToActionResult(this);
}
