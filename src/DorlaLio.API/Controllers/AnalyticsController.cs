/*
 * Records site visits from any caller and returns traffic figures to admins, both through
 * IAnalyticsService. A visit is sent to the service with the caller's id if there is one, plus the
 * client IP and user agent from RequestClientInfo. The endpoint then always answers with a fixed
 * success body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Analytics;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class AnalyticsController : ControllerBase
{
    private readonly IAnalyticsService _analytics;

    public AnalyticsController(IAnalyticsService analytics)
    {
        _analytics = analytics;
    }

    /// <summary>
    /// Anonymous callers are allowed, so the userId passed on may be null.
    /// </summary>
    [HttpPost("visit")]
    [AllowAnonymous]
    public async Task<IActionResult> TrackVisit([FromBody] TrackVisitRequest request)
    {
        var userId = User.GetUserId();
        await _analytics.TrackVisitAsync(request, userId, RequestClientInfo.GetIp(HttpContext), RequestClientInfo.GetUserAgent(HttpContext));
        return Ok(new { success = true });
    }

    /// <summary>
    /// This action is restricted to the Admin role, while the controller as a whole has no
    /// authorization.
    /// </summary>
    [HttpGet("traffic")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> GetTraffic()
        => (await _analytics.GetTrafficAsync()).ToActionResult(this);
}
