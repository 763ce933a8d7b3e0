/*
 * Returns a summary for the signed-in caller at api/Profile/summary, built by the profile service
 * from the caller's NameIdentifier claim; a failure gives 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ProfileController : ControllerBase
{
    private readonly IProfileService _profileService;

    public ProfileController(IProfileService profileService)
    {
        _profileService = profileService;
    }

    [HttpGet("summary")]
    public async Task<IActionResult> GetSummary()
        => (await _profileService.GetSummaryAsync(User.GetUserId()!)).ToActionResult(this);
}
