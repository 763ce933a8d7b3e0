/*
 * Declares tournament reads and writes: a paged public listing, a paged management listing, one
 * tournament by id, create, update, delete, and an organizer's own list. Update and delete take
 * the caller's role as well as the user id, while create takes only the user id.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Tournaments;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.Interfaces;

public interface ITournamentService
{
    /// <summary>
    /// page and pageSize have no defaults and must be supplied; search, status, date range,
    /// language, timing, reference date and user id all default to null.
    /// </summary>
    Task<ApiResponse<PagedResult<TournamentDto>>> GetTournamentsAsync(int page, int pageSize,
        string? search = null, TournamentStatus? status = null, DateTime? fromDate = null, DateTime? toDate = null, string? lang = null,
        // Public-listing timing scope.
        string? timing = null, DateTime? referenceDate = null,
        // Signed-in user id.
        string? userId = null);
    /// <summary>
    /// Unlike the public listing, this one accepts only a date range besides paging.
    /// </summary>
    Task<ApiResponse<PagedResult<TournamentDto>>> GetTournamentsForManageAsync(int page, int pageSize,
        DateTime? fromDate = null, DateTime? toDate = null);
    /// <summary>Single tournament for the public detail page.</summary>
    Task<ApiResponse<TournamentDto>> GetTournamentByIdAsync(Guid id, string? lang = null,
        // Signed-in user id.
        string? userId = null);
    Task<ApiResponse<TournamentDto>> CreateTournamentAsync(CreateTournamentRequest request, string userId);
    Task<ApiResponse<TournamentDto>> UpdateTournamentAsync(Guid id, UpdateTournamentRequest request, string userId, string userRole);
    Task<ApiResponse<bool>> DeleteTournamentAsync(Guid id, string userId, string userRole);
    Task<ApiResponse<IEnumerable<TournamentDto>>> GetOrganizerTournamentsAsync(string userId);
}
