/*
 * Lets each signed-in user read and mark their own notifications, using the caller id from the
 * NameIdentifier claim. Creating a single notification or a broadcast needs Admin. All results go
 * through ControllerExtensions, so a failure maps to 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.API.Extensions;
using DorlaLio.Application.DTOs.Notifications;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class NotificationsController : ControllerBase
{
    private readonly INotificationService _notificationService;

    public NotificationsController(INotificationService notificationService)
    {
        _notificationService = notificationService;
    }

    /// <summary>
    /// unreadOnly defaults to false, so a plain GET lists read and unread notifications alike.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetMine([FromQuery] bool unreadOnly = false)
        => (await _notificationService.GetUserNotificationsAsync(User.GetUserId(), unreadOnly)).ToActionResult(this);

    /// <summary>
    /// Both the notification id and the caller's id are passed, so the service receives whose
    /// request this is.
    /// </summary>
    [HttpPost("{id:guid}/read")]
    public async Task<IActionResult> MarkAsRead(Guid id)
        => (await _notificationService.MarkAsReadAsync(id, User.GetUserId())).ToActionResult(this);

    [HttpPost("read-all")]
    public async Task<IActionResult> MarkAllAsRead()
        => (await _notificationService.MarkAllAsReadAsync(User.GetUserId())).ToActionResult(this);

    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Create([FromBody] CreateNotificationRequest request)
        => (await _notificationService.CreateNotificationAsync(request)).ToActionResult(this);

    [HttpPost("broadcast")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> Broadcast([FromBody] BroadcastNotificationRequest request)
        => (await _notificationService.BroadcastAsync(request)).ToActionResult(this);
}
