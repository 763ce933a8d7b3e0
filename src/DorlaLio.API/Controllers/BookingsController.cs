/*
 * Handles courts and bookings under api/Bookings, passing the caller's id from the token into the
 * booking service and mapping each ApiResponse to a status code. The class requires a signed-in
 * user. Court reads are opened with AllowAnonymous, court management is limited to Admin, and
 * staff tools accept CourtStaff or Admin. Staff-facing actions pass GetCourtStaffRole rather than
 * the primary role, so a non-admin who also holds the CourtStaff role reaches the service as
 * "CourtStaff".
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.Bookings;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class BookingsController : ControllerBase
{
    private readonly IBookingService _bookingService;

    public BookingsController(IBookingService bookingService)
    {
        _bookingService = bookingService;
    }

    /// <summary>
    /// Paging arguments reach the service unchecked; with no query string this asks for page 1 of
    /// 20 active courts, with lang left null.
    /// </summary>
    [HttpGet("courts")]
    [AllowAnonymous]
    public async Task<IActionResult> GetCourts(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        [FromQuery] bool activeOnly = true,
        [FromQuery] string? lang = null)
        => (await _bookingService.GetCourtsAsync(page, pageSize, activeOnly, lang)).ToActionResult(this);

    [HttpGet("courts/{id:guid}")]
    [AllowAnonymous]
    public async Task<IActionResult> GetCourt(Guid id, [FromQuery] string? lang = null)
        => (await _bookingService.GetCourtByIdAsync(id, lang)).ToNotFoundResult(this);

    [HttpPost("courts")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> CreateCourt([FromBody] CreateCourtRequest request)
        => (await _bookingService.CreateCourtAsync(request)).ToActionResult(this);

    [HttpPut("courts/{id:guid}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UpdateCourt(Guid id, [FromBody] UpdateCourtRequest request)
        => (await _bookingService.UpdateCourtAsync(id, request)).ToActionResult(this);

    [HttpDelete("courts/{id:guid}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteCourt(Guid id)
        => (await _bookingService.DeleteCourtAsync(id)).ToActionResult(this);

    /// <summary>
    /// The booking is made for the caller whose id comes from the NameIdentifier claim, whereas the
    /// for-user route takes the target user from the request body.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateBookingRequest request)
        => (await _bookingService.CreateBookingAsync(request, User.GetUserId())).ToActionResult(this);

    [HttpPost("for-user")]
    [Authorize(Roles = "CourtStaff,Admin")]
    public async Task<IActionResult> CreateForUser([FromBody] AdminCreateBookingRequest request)
        => (await _bookingService.CreateBookingForUserAsync(request, User.GetUserId(), User.GetCourtStaffRole())).ToActionResult(this);

    [HttpGet("bookable-users")]
    [Authorize(Roles = "CourtStaff,Admin")]
    public async Task<IActionResult> GetBookableUsers()
        => (await _bookingService.GetBookableUsersAsync(User.GetUserId(), User.GetCourtStaffRole())).ToActionResult(this);

    [HttpGet("mine")]
    public async Task<IActionResult> GetMine()
        => (await _bookingService.GetUserBookingsAsync(User.GetUserId())).ToActionResult(this);

    /// <summary>
    /// Any signed-in user reaches this action, and the service gets the caller's id and staff-aware
    /// role along with the request.
    /// </summary>
    [HttpPatch("{id:guid}/status")]
    public async Task<IActionResult> UpdateStatus(Guid id, [FromBody] UpdateBookingStatusRequest request)
        => (await _bookingService.UpdateBookingStatusAsync(id, request, User.GetUserId(), User.GetCourtStaffRole())).ToActionResult(this);

    /// <summary>
    /// The date is bound from the query string as a DateOnly, and the guid constraint stops
    /// non-Guid court ids from matching this route.
    /// </summary>
    [HttpGet("courts/{courtId:guid}/schedule")]
    [Authorize(Roles = "CourtStaff,Admin")]
    public async Task<IActionResult> GetSchedule(Guid courtId, [FromQuery] DateOnly date)
        => (await _bookingService.GetCourtDayScheduleAsync(courtId, date, User.GetUserId(), User.GetCourtStaffRole())).ToActionResult(this);

    [HttpGet("staff-courts")]
    [Authorize(Roles = "CourtStaff,Admin")]
    public async Task<IActionResult> GetStaffCourts()
        => (await _bookingService.GetStaffCourtsAsync(User.GetUserId())).ToActionResult(this);

    /// <summary>
    /// Only admins reach this action, and it passes the primary role from GetUserRole rather than
    /// the staff-aware one.
    /// </summary>
    [HttpDelete("{id:guid}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Delete(Guid id)
        => (await _bookingService.DeleteBookingAsync(id, User.GetUserRole())).ToActionResult(this);
}
