/*
 * Reads and edits platform display settings and the ordering of items within display sections,
 * under api/display-settings. Reading the settings is anonymous, and every other action needs
 * Admin. Results are returned directly through Ok rather than mapped by ControllerExtensions, and
 * the request-abort token is handed to the service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.Application.DTOs;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/display-settings")]
[Authorize(Roles = "Admin")]
public class DisplaySettingsController : ControllerBase
{
    private readonly IContentDisplayService _displayService;

    public DisplaySettingsController(IContentDisplayService displayService)
    {
        _displayService = displayService;
    }

    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> Get(CancellationToken cancellationToken)
        => Ok(await _displayService.GetSettingsAsync(cancellationToken));

    [HttpPut]
    public async Task<IActionResult> Update([FromBody] UpdatePlatformDisplaySettingsRequest request, CancellationToken cancellationToken)
        => Ok(await _displayService.UpdateSettingsAsync(request, cancellationToken));

    [HttpGet("reorder/{section}")]
    public async Task<IActionResult> GetReorderItems(string section, CancellationToken cancellationToken)
    {
        // An ArgumentException thrown by the service becomes a 400 carrying its message; derived
        // types such as ArgumentNullException are caught as well, and any other exception
        // propagates.
        try
        {
            return Ok(await _displayService.GetReorderItemsAsync(section, cancellationToken));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("reorder")]
    public async Task<IActionResult> Reorder([FromBody] DisplayReorderRequest request, CancellationToken cancellationToken)
    {
        try
        {
            await _displayService.ReorderAsync(request, cancellationToken);
            return Ok(new { success = true });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }
}
