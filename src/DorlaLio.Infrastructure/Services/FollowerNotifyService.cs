/*
 * Creates in-app notifications for users who have favorited any of the given players. It first
 * resolves each player's profile with its account, then loads the favorite links pointing at those
 * players. It builds one message per player and adds a notification for each follower of that
 * player. Everything is written in a single save, and the method returns early whenever a stage
 * yields nothing.
 */
#nullable enable
using Microsoft.EntityFrameworkCore;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services;

public class FollowerNotifyService : IFollowerNotifyService
{
    private readonly AppDbContext _db;

    public FollowerNotifyService(AppDbContext db)
    {
        _db = db;
    }

    public async Task NotifyPlayerFollowersAsync(
        IEnumerable<Guid> playerProfileIds,
        string title,
        Func<Guid, string, string> messageForPlayer,
        Guid? relatedEntityId = null)
    {
        // Empty Guids and repeated ids are dropped, so an empty or all-empty input returns before
        // any query runs.
        var ids = playerProfileIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
            return;

        // Inner join: a profile whose UserId matches no user row is left out and gets no
        // notifications.
        var players = await (from p in _db.PlayerProfiles.AsNoTracking()
                             join u in _db.Users.AsNoTracking() on p.UserId equals u.Id
                             where ids.Contains(p.Id)
                             select new
                             {
                                 p.Id,
                                 p.UserId,
                                 p.FullNameAr,
                                 p.FullNameEn,
                                 u.FullName
                             }).ToListAsync();

        if (players.Count == 0)
            return;

        var links = await _db.UserFavorites
            .AsNoTracking()
            .Where(f => f.EntityType == FavoriteEntityType.Player && ids.Contains(f.EntityId))
            .Select(f => new { f.UserId, PlayerId = f.EntityId })
            .ToListAsync();

        if (links.Count == 0)
            return;

        var now = DateTime.UtcNow;
        var batch = new List<Notification>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var player in players)
        {
            var playerName = FirstNonEmpty(player.FullNameAr, player.FullNameEn, player.FullName) ?? "لاعب";
            // The message callback runs once per player, and every follower of that player
            // receives the same text.
            var body = messageForPlayer(player.Id, playerName);

            foreach (var link in links.Where(x => x.PlayerId == player.Id))
            {
                // A player who has favorited their own profile is not notified about themselves.
                if (link.UserId == player.UserId)
                    continue;

                // Repeated favorite rows for the same user and player collapse into one
                // notification.
                var dedupe = $"{link.UserId}|{player.Id}|{relatedEntityId}";
                if (!seen.Add(dedupe))
                    continue;

                batch.Add(new Notification
                {
                    Id = Guid.NewGuid(),
                    UserId = link.UserId,
                    Type = NotificationType.MatchUpdate,
                    Title = title,
                    Message = body,
                    IsRead = false,
                    CreatedAt = now,
                    RelatedEntityId = relatedEntityId ?? player.Id
                });
            }
        }

        if (batch.Count == 0)
            return;

        // All notifications are added together and persisted with one SaveChangesAsync call.
        _db.Notifications.AddRange(batch);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or null when every value is blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();
}
