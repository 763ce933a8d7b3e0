/*
 * Serves the admin-only HTTP API under api/admin. Nearly every action passes its route, body and
 * query values to IAdminService and turns the returned result into an HTTP response with
 * ToActionResult. Actions that change users or media also pass the caller's id from
 * User.GetUserId. Two actions skip the service: demo seeding calls a static seeder with the
 * request's service provider, and translation backfill resolves its own service per request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Admin;
using DorlaLio.Application.DTOs.Media;
using DorlaLio.Application.Interfaces;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.API.Controllers;

/// <summary>
/// The Admin role requirement is set once on the class, so it covers every action below, because
/// none of them opts out with AllowAnonymous.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize(Roles = "Admin")]
public class AdminController : ControllerBase
{
    /// <summary>
    /// Set once by the constructor and shared by every action except SeedDemoContent and
    /// BackfillTranslations.
    /// </summary>
    private readonly IAdminService _adminService;

    public AdminController(IAdminService adminService)
    {
        _adminService = adminService;
    }

    [HttpGet("dashboard")]
    public async Task<IActionResult> GetDashboard()
        => (await _adminService.GetDashboardStatsAsync()).ToActionResult(this);

    [HttpGet("users")]
    public async Task<IActionResult> GetUsers()
        => (await _adminService.GetUserOverviewsAsync()).ToActionResult(this);

    [HttpPost("users")]
    public async Task<IActionResult> CreateUser([FromBody] CreateAdminUserRequest request)
        => (await _adminService.CreateAdminUserAsync(request)).ToActionResult(this);

    /// <summary>
    /// The caller's id goes to the service along with the body. UpdateUser, AssignUserStaffScope,
    /// SetUserActive, DeleteUser, UploadMedia and DeleteMedia follow the same pattern.
    /// </summary>
    [HttpPost("users/merge")]
    public async Task<IActionResult> MergeUsers([FromBody] MergeUsersRequest request)
        => (await _adminService.MergeUsersAsync(request, User.GetUserId())).ToActionResult(this);

    [HttpPut("users/{userId}")]
    public async Task<IActionResult> UpdateUser(string userId, [FromBody] UpdateAdminUserRequest request)
        => (await _adminService.UpdateAdminUserAsync(userId, request, User.GetUserId())).ToActionResult(this);

    [HttpPost("users/{userId}/staff-scope")]
    public async Task<IActionResult> AssignUserStaffScope(string userId, [FromBody] AssignUserStaffScopeRequest request)
        => (await _adminService.AssignUserStaffScopeAsync(userId, request, User.GetUserId())).ToActionResult(this);

    /// <summary>
    /// Only the IsActive flag from the body is passed on, together with the target id and the
    /// caller's id.
    /// </summary>
    [HttpPatch("users/{userId}/active")]
    public async Task<IActionResult> SetUserActive(string userId, [FromBody] SetUserActiveRequest request)
        => (await _adminService.SetUserActiveAsync(userId, request.IsActive, User.GetUserId())).ToActionResult(this);

    [HttpPatch("users/{userId}/password")]
    public async Task<IActionResult> SetUserPassword(string userId, [FromBody] AdminSetUserPasswordRequest request)
        => (await _adminService.SetUserPasswordAsync(userId, request)).ToActionResult(this);

    /// <summary>
    /// Takes no body, so the service gets only the target user's id.
    /// </summary>
    [HttpPost("users/{userId}/whatsapp-login")]
    public async Task<IActionResult> SendLoginWhatsApp(string userId)
        => (await _adminService.SendLoginCredentialsWhatsAppAsync(userId)).ToActionResult(this);

    [HttpGet("court-staff")]
    public async Task<IActionResult> GetCourtStaff()
        => (await _adminService.GetCourtStaffUsersAsync()).ToActionResult(this);

    [HttpPost("court-staff")]
    public async Task<IActionResult> CreateCourtStaff([FromBody] CreateCourtStaffRequest request)
        => (await _adminService.CreateCourtStaffAsync(request)).ToActionResult(this);

    [HttpPut("court-staff/{userId}")]
    public async Task<IActionResult> UpdateCourtStaffCourts(string userId, [FromBody] UpdateCourtStaffCourtsRequest request)
        => (await _adminService.UpdateCourtStaffCourtsAsync(userId, request)).ToActionResult(this);

    [HttpDelete("court-staff/{userId}")]
    public async Task<IActionResult> DeleteCourtStaff(string userId)
        => (await _adminService.DeleteCourtStaffAsync(userId)).ToActionResult(this);

    [HttpGet("tournament-organizers")]
    public async Task<IActionResult> GetTournamentOrganizers()
        => (await _adminService.GetTournamentOrganizersAsync()).ToActionResult(this);

    [HttpPost("tournament-organizers")]
    public async Task<IActionResult> CreateTournamentOrganizer([FromBody] CreateTournamentOrganizerRequest request)
        => (await _adminService.CreateTournamentOrganizerAsync(request)).ToActionResult(this);

    [HttpPut("tournament-organizers/{userId}")]
    public async Task<IActionResult> UpdateTournamentOrganizer(string userId, [FromBody] UpdateTournamentOrganizerRequest request)
        => (await _adminService.UpdateTournamentOrganizerAsync(userId, request)).ToActionResult(this);

    [HttpDelete("tournament-organizers/{userId}")]
    public async Task<IActionResult> DeleteTournamentOrganizer(string userId)
        => (await _adminService.DeleteTournamentOrganizerAsync(userId)).ToActionResult(this);

    [HttpDelete("players/{userId}")]
    public async Task<IActionResult> DeletePlayer(string userId)
        => (await _adminService.DeletePlayerAsync(userId)).ToActionResult(this);

    /// <summary>
    /// Its route differs from DeleteUser only by the literal "pending" segment. Unlike DeleteUser,
    /// it does not pass the caller's id.
    /// </summary>
    [HttpDelete("users/{userId}/pending")]
    public async Task<IActionResult> RejectPendingUser(string userId)
        => (await _adminService.DeletePendingUserAsync(userId)).ToActionResult(this);

    [HttpDelete("users/{userId}")]
    public async Task<IActionResult> DeleteUser(string userId)
        => (await _adminService.DeleteUserAsync(userId, User.GetUserId())).ToActionResult(this);

    /// <summary>
    /// Without query values the call becomes page 1, pageSize 20, no search, no date bounds and
    /// deletedOnly false. The controller forwards the values unchanged, so any range handling is up
    /// to GetAllMediaAsync.
    /// </summary>
    [HttpGet("media")]
    public async Task<IActionResult> GetMedia([FromQuery] int page = 1, [FromQuery] int pageSize = 20, [FromQuery] string? search = null,
        [FromQuery] DateTime? fromDate = null, [FromQuery] DateTime? toDate = null, [FromQuery] bool deletedOnly = false)
        => (await _adminService.GetAllMediaAsync(page, pageSize, search, fromDate, toDate, deletedOnly)).ToActionResult(this);

    [HttpPost("media")]
    public async Task<IActionResult> UploadMedia([FromBody] CreateMediaAssetRequest request)
        => (await _adminService.UploadMediaAsync(request, User.GetUserId())).ToActionResult(this);

    /// <summary>
    /// The guid constraint means a non-GUID id does not match this route at all, so the action
    /// never runs for it.
    /// </summary>
    [HttpDelete("media/{id:guid}")]
    public async Task<IActionResult> DeleteMedia(Guid id)
        => (await _adminService.DeleteMediaAsync(id, User.GetUserId())).ToActionResult(this);

    /// <summary>
    /// Unlike DeleteMedia, restoring passes only the media id and not the caller's id.
    /// </summary>
    [HttpPost("media/{id:guid}/restore")]
    public async Task<IActionResult> RestoreMedia(Guid id)
        => (await _adminService.RestoreMediaAsync(id)).ToActionResult(this);

    [HttpPost("seed-demo")]
    public async Task<IActionResult> SeedDemoContent()
    {
        // The seeder gets the request-scoped service provider and resolves what it needs from it.
        // When this call completes, the response is a 200 with success true that wraps the
        // seeder's result.
        var result = await BulkDemoDataSeeder.SeedAsync(HttpContext.RequestServices);
        return Ok(new { success = true, message = "Demo content seeded.", result });
    }

    /// <summary>
    /// The backfill service is injected per action with FromServices rather than through the
    /// constructor, so it is resolved only when this endpoint is called.
    /// </summary>
    [HttpPost("content/backfill-translations")]
    public async Task<IActionResult> BackfillTranslations([FromServices] IContentBackfillService backfill)
    {
        var result = await backfill.BackfillAllAsync();
        return Ok(new { success = true, message = "Translations backfilled.", result });
    }
}
