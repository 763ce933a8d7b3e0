/*
 * Maps service results to HTTP responses and reads caller details from the claims principal. Each
 * result mapper comes in two forms with the same behaviour: one extends the controller, and the
 * other extends the ApiResponse so that an awaited service call can chain straight into it. For
 * GetCourtStaffRole, a caller with Player and CourtStaff but not Admin gets "CourtStaff", while an
 * Admin gets whatever PickPrimary returns. RequestClientInfo reads a connection's IP and
 * User-Agent.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.Application.Common;
using DorlaLio.Infrastructure.Services;

namespace DorlaLio.API.Extensions;

public static class ControllerExtensions
{
    /// <summary>
    /// The whole ApiResponse becomes the body either way: Success true gives 200, and false gives
    /// 400.
    /// </summary>
    public static IActionResult ToActionResult<T>(this ControllerBase controller, ApiResponse<T> result)
        => result.Success ? controller.Ok(result) : controller.BadRequest(result);

    public static IActionResult ToActionResult<T>(this ApiResponse<T> result, ControllerBase controller)
        => controller.ToActionResult(result);

    public static IActionResult ToNotFoundResult<T>(this ControllerBase controller, ApiResponse<T> result)
        => result.Success ? controller.Ok(result) : controller.NotFound(result);

    public static IActionResult ToNotFoundResult<T>(this ApiResponse<T> result, ControllerBase controller)
        => controller.ToNotFoundResult(result);

    /// <summary>
    /// Returns null when there is no NameIdentifier claim, as on an anonymous request.
    /// </summary>
    public static string? GetUserId(this ClaimsPrincipal user)
        => user.FindFirstValue(ClaimTypes.NameIdentifier);

    public static string GetUserRole(this ClaimsPrincipal user)
        => UserRoleResolver.PickPrimary(user.FindAll(ClaimTypes.Role).Select(c => c.Value).ToList());

    // A player approved as court staff keeps Player as primary role; the booking service checks for "CourtStaff".
    public static string GetCourtStaffRole(this ClaimsPrincipal user)
        => !user.IsInRole("Admin") && user.IsInRole("CourtStaff") ? "CourtStaff" : user.GetUserRole();
}

public static class RequestClientInfo
{
    public static string? GetIp(HttpContext context)
        => context.Connection.RemoteIpAddress?.ToString();

    /// <summary>
    /// When the header is missing, ToString yields an empty string, which is returned as null just
    /// like a blank value.
    /// </summary>
    public static string? GetUserAgent(HttpContext context)
    {
        var userAgent = context.Request.Headers.UserAgent.ToString();
        return string.IsNullOrWhiteSpace(userAgent) ? null : userAgent;
    }
}
