/*
 * A user's saved favorite entity, identified by entity type and id, with the time it was added.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Domain.Entities;

public class UserFavorite
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public FavoriteEntityType EntityType { get; set; }
    public Guid EntityId { get; set; }
    public DateTime CreatedAt { get; set; }
}
