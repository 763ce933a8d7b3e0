/*
 * Gives signed-in staff a summary of their own work: organizers and admins read the organizer
 * summary, court staff and admins the court summary. Each action passes the caller's user id from
 * the claims to the portal service and turns the result into a response through ToActionResult.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/staff")]
[Authorize]
public class StaffController : ControllerBase
{
    private readonly IStaffPortalService _staffPortalService;

    public StaffController(IStaffPortalService staffPortalService)
    {
        _staffPortalService = staffPortalService;
    }

    [HttpGet("organizer-summary")]
    [Authorize(Roles = "Organizer,Admin")]
    public async Task<IActionResult> GetOrganizerSummary()
    {
        var userId = User.GetUserId();
        var result = await _staffPortalService.GetOrganizerSummaryAsync(userId);
        return this.ToActionResult(result);
    }

    [HttpGet("court-summary")]
    [Authorize(Roles = "CourtStaff,Admin")]
    public async Task<IActionResult> GetCourtSummary()
    {
        var userId = User.GetUserId();
        var result = await _staffPortalService.GetCourtStaffSummaryAsync(userId);
        return this.ToActionResult(result);
    }
}
