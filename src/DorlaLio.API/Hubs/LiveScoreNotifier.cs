/*
 * Pushes a match update from outside the hub through IHubContext, sending one "MatchUpdated"
 * message with the match DTO to the match's group, its tournament's group and the global group in
 * a single call.
 */
using Microsoft.AspNetCore.SignalR;
using DorlaLio.Application.DTOs.Matches;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.API.Hubs;

public class LiveScoreNotifier : ILiveScoreNotifier
{
    private readonly IHubContext<LiveScoreHub> _hub;

    public LiveScoreNotifier(IHubContext<LiveScoreHub> hub)
    {
        _hub = hub;
    }

    public Task NotifyMatchUpdatedAsync(MatchDto match) =>
        _hub.Clients
            .Groups(LiveScoreHub.MatchGroup(match.Id), LiveScoreHub.TournamentGroup(match.TournamentId), LiveScoreHub.GlobalGroup)
            .SendAsync("MatchUpdated", match);
}
