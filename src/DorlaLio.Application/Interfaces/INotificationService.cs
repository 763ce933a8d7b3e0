/*
 * Declares per-user notification reads and read-marking, plus creating one notification or
 * broadcasting one request.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Notifications;

namespace DorlaLio.Application.Interfaces;

public interface INotificationService
{
    /// <summary>
    /// unreadOnly defaults to false, so all of the user's notifications come back.
    /// </summary>
    Task<ApiResponse<IEnumerable<NotificationDto>>> GetUserNotificationsAsync(string userId, bool unreadOnly = false);
    Task<ApiResponse<NotificationDto>> MarkAsReadAsync(Guid id, string userId);
    Task<ApiResponse<bool>> MarkAllAsReadAsync(string userId);
    Task<ApiResponse<NotificationDto>> CreateNotificationAsync(CreateNotificationRequest request);
    /// <summary>
    /// Wraps an int rather than the created notifications.
    /// </summary>
    Task<ApiResponse<int>> BroadcastAsync(BroadcastNotificationRequest request);
}
