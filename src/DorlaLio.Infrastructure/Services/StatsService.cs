/*
 * Collects four public platform counters from the database context, one query after another, and
 * returns them in a success response.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Stats;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;

namespace DorlaLio.Infrastructure.Services;

public class StatsService : IStatsService
{
    private readonly AppDbContext _db;

    public StatsService(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Tournaments count only when not external predictions, in progress or completed, and ending
    /// on or after today's UTC date, so a tournament completed yesterday drops out. Live matches
    /// ignore those in finished, cancelled or external tournaments. A profile with no matching user
    /// row is still counted as a player.
    /// </summary>
    public async Task<ApiResponse<PlatformStatsDto>> GetPublicStatsAsync()
    {
        // Each count is awaited before the next starts because one context cannot run queries
        // concurrently.
        var stats = new PlatformStatsDto
        {
            ActiveTournaments = await _db.Tournaments
                .CountAsync(t => !t.IsExternalPrediction
                    && t.EndDate.Date >= DateTime.UtcNow.Date
                    && (t.Status == TournamentStatus.InProgress || t.Status == TournamentStatus.Completed)),
            LiveMatches = await _db.Matches
                .CountAsync(m => m.Status == MatchStatus.InProgress
                    && m.Tournament.Status != TournamentStatus.Completed
                    && m.Tournament.Status != TournamentStatus.Cancelled
                    && !m.Tournament.IsExternalPrediction),
            // Se excluyen los usuarios "invitados" (@guest.welmera.local),
            // que no reflejan jugadores reales.
            RegisteredPlayers = await _db.PlayerProfiles
                .CountAsync(p => !_db.Users
                    .Any(u => u.Id == p.UserId
                        && u.Email != null
                        && u.Email.EndsWith("@guest.welmera.local"))),
            CourtsAvailable = await _db.Courts.CountAsync(c => c.IsActive)
        };

        // No failure response is built here, so query exceptions reach the caller.
        return ApiResponse<PlatformStatsDto>.Ok(stats);
    }
}
