/*
 * Defines the SignalR hub that clients connect to and the group names that LiveScoreNotifier uses
 * to reach them.
 */
using Microsoft.AspNetCore.SignalR;

namespace DorlaLio.API.Hubs;

/// <summary>Live scores: clients join the groups of the matches and tournaments they follow.</summary>
public class LiveScoreHub : Hub
{
    public const string GlobalGroup = "live-scores";

    /// <summary>
    /// Each name embeds the Guid; the notifier builds its names through these same helpers, so
    /// sender and subscriber agree.
    /// </summary>
    public static string MatchGroup(Guid matchId) => $"match-{matchId}";

    public static string TournamentGroup(Guid tournamentId) => $"tournament-{tournamentId}";

    public Task JoinMatch(Guid matchId) => Groups.AddToGroupAsync(Context.ConnectionId, MatchGroup(matchId));

    public Task JoinTournament(Guid tournamentId) => Groups.AddToGroupAsync(Context.ConnectionId, TournamentGroup(tournamentId));

    public Task JoinAll() => Groups.AddToGroupAsync(Context.ConnectionId, GlobalGroup);
}
