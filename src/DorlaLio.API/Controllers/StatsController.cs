/*
 * Exposes public platform statistics from the stats service; the controller has no Authorize
 * attribute and its single action allows anonymous callers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
public class StatsController : ControllerBase
{
    private readonly IStatsService _statsService;

    public StatsController(IStatsService statsService)
    {
        _statsService = statsService;
    }

    /// <summary>
    /// Public platform statistics.
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> GetStats()
    {
        // ToActionResult turns the service result into the HTTP response.
        var result = await _statsService.GetPublicStatsAsync();
        return this.ToActionResult(result);
    }
}
