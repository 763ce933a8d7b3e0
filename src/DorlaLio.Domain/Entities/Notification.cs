/*
 * A message for one user, typed by NotificationType, with a read flag and the optional id of the
 * entity it concerns.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class Notification
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public NotificationType Type { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public Guid? RelatedEntityId { get; set; }
    public DateTime CreatedAt { get; set; }
}
