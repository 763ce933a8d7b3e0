using DorlaLio.Application.DTOs.Matches;

namespace DorlaLio.Application.Interfaces;

/// <summary>
/// Pushes live-score updates to subscribed clients. Implementation lets the
/// MatchService stay free of any SignalR types.
/// </summary>
public interface ILiveScoreNotifier
{
    /// <summary>
    /// Broadcasts the latest match state to every client subscribed to that
    /// match (plus a tournament-wide group and a global category group).
    /// </summary>
    Task NotifyMatchUpdatedAsync(MatchDto match);
}
