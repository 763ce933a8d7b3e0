/*
 * Notification shapes: one read item per notification, a create request aimed at a single user id,
 * and a broadcast request with an optional tournament id.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.Notifications;

public class NotificationDto
{
    public Guid Id { get; set; }
    public NotificationType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// RelatedEntityId is an untyped, nullable Guid, so the kind of the linked entity is not
    /// recorded on this field.
    /// </summary>
    public Guid? RelatedEntityId { get; set; }
}

public class CreateNotificationRequest
{
    /// <summary>
    /// UserId is nullable, so a create body can be sent without a recipient id.
    /// </summary>
    public string? UserId { get; set; }
    public NotificationType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public Guid? RelatedEntityId { get; set; }
}

public class BroadcastNotificationRequest
{
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public Guid? TournamentId { get; set; }
}
