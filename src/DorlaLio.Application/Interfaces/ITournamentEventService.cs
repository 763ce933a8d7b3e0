/*
 * Manages the events of one tournament: list, create, update, delete, seed defaults and sync from
 * categories. Every call that writes takes the caller's user id and role along with the tournament
 * id, and update and delete also need the event id within that tournament.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Tournaments;

namespace DorlaLio.Application.Interfaces;

public interface ITournamentEventService
{
    Task<ApiResponse<IEnumerable<TournamentEventDto>>> GetEventsAsync(Guid tournamentId);
    Task<ApiResponse<TournamentEventDto>> CreateEventAsync(Guid tournamentId, CreateTournamentEventRequest request, string userId, string userRole);
    Task<ApiResponse<TournamentEventDto>> UpdateEventAsync(Guid tournamentId, Guid eventId, UpdateTournamentEventRequest request, string userId, string userRole);
    Task<ApiResponse<bool>> DeleteEventAsync(Guid tournamentId, Guid eventId, string userId, string userRole);
    Task<ApiResponse<IEnumerable<TournamentEventDto>>> SeedDefaultEventsAsync(Guid tournamentId, string userId, string userRole);
    Task<ApiResponse<IEnumerable<TournamentEventDto>>> SyncEventsFromCategoriesAsync(Guid tournamentId, string userId, string userRole);
}
