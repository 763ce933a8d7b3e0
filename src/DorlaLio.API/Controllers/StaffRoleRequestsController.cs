/*
 * Handles requests to take on a staff role. Players and users file requests, and they or current
 * court staff and organizers list their own. Admins list requests by status and approve or reject
 * one by id, with the admin's own id passed along. Each action hands the caller's id and input to
 * the request service and maps the result through ToActionResult.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.StaffRoleRequests;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Enums;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/staff-role-requests")]
[Authorize]
public class StaffRoleRequestsController : ControllerBase
{
    private readonly IStaffRoleRequestService _service;

    public StaffRoleRequestsController(IStaffRoleRequestService service)
    {
        _service = service;
    }

    [HttpGet("mine")]
    [Authorize(Roles = "Player,User,CourtStaff,Organizer")]
    public async Task<IActionResult> GetMine()
    {
        var result = await _service.GetMineAsync(User.GetUserId());
        return this.ToActionResult(result);
    }

    /// <summary>
    /// Only the Player and User roles may create a request; staff roles can view their past
    /// requests but not file new ones.
    /// </summary>
    [HttpPost]
    [Authorize(Roles = "Player,User")]
    public async Task<IActionResult> Create([FromBody] CreateStaffRoleRequestDto request)
    {
        var result = await _service.CreateAsync(User.GetUserId(), request);
        return this.ToActionResult(result);
    }

    [HttpGet]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> List([FromQuery] StaffRoleRequestStatus? status = StaffRoleRequestStatus.Pending)
    {
        var result = await _service.GetAdminListAsync(status);
        return this.ToActionResult(result);
    }

    [HttpPost("{id:guid}/approve")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Approve(Guid id)
    {
        var result = await _service.ApproveAsync(id, User.GetUserId());
        return this.ToActionResult(result);
    }

    [HttpPost("{id:guid}/reject")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Reject(Guid id)
    {
        var result = await _service.RejectAsync(id, User.GetUserId());
        return this.ToActionResult(result);
    }
}
