namespace DorlaLio.Infrastructure.Services;

public interface IFollowerNotifyService
{
    /// <summary>
    /// Ids are player profile ids. The callback receives a profile id and the resolved display
    /// name, and returns the message body.
    /// </summary>
    Task NotifyPlayerFollowersAsync(IEnumerable<Guid> playerProfileIds, string title, Func<Guid, string, string> messageForPlayer, Guid? relatedEntityId = null);
}
