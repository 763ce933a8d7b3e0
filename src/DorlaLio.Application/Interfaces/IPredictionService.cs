/*
 * Declares the prediction contract: open tournaments, players and entries per tournament, admin
 * views, entry and prediction creation, and champion-based point awarding and finalisation, keyed
 * by tournament Guid.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Predictions;

namespace DorlaLio.Application.Interfaces;

public interface IPredictionService
{
    /// <summary>
    /// userId is nullable, and lang is optional with a null default.
    /// </summary>
    Task<ApiResponse<IEnumerable<PredictionTournamentDto>>> GetOpenTournamentsAsync(string? userId, string? lang = null);
    Task<ApiResponse<IEnumerable<PredictionPlayerDto>>>     GetTournamentPlayersAsync(Guid tournamentId);
    /// <summary>
    /// category is an optional filter defaulting to null.
    /// </summary>
    Task<ApiResponse<IEnumerable<PredictionEntryDto>>>      GetTournamentEntriesAsync(Guid tournamentId, string? category = null);
    /// <summary>
    /// Admin counterpart of GetTournamentEntriesAsync, with no category filter.
    /// </summary>
    Task<ApiResponse<IEnumerable<PredictionEntryDto>>>      GetTournamentEntriesForAdminAsync(Guid tournamentId);
    Task<ApiResponse<IEnumerable<AdminTournamentPredictionDto>>> GetTournamentPredictionsForAdminAsync(Guid tournamentId);
    Task<ApiResponse<PredictionEntryDto>>                   CreatePredictionEntryAsync(Guid tournamentId, CreatePredictionEntryRequest request);
    /// <summary>
    /// userId is nullable, so the caller may pass no user.
    /// </summary>
    Task<ApiResponse<ExternalPredictionCreatedDto>>         CreateExternalPredictionAsync(CreateExternalPredictionRequest request, string? userId);
    /// <summary>
    /// Wraps a plain object rather than a typed result.
    /// </summary>
    Task<ApiResponse<object>>                               DeletePredictionEntryAsync(Guid entryId);
    Task<ApiResponse<PredictionDto>>                        CreatePredictionAsync(CreatePredictionRequest request, string userId);
    Task<ApiResponse<IEnumerable<PredictionDto>>>           GetUserPredictionsAsync(string userId);
    Task<ApiResponse<PredictionDto>>                        GetPredictionByIdAsync(Guid id, string userId);
    /// <summary>
    /// Returns a bare Task, so no ApiResponse reports the outcome.
    /// </summary>
    Task AwardTournamentChampionPointsAsync(
        Guid tournamentId,
        Guid championPlayerProfileId);
    /// <summary>
    /// Both champion ids are nullable; one names a player profile, the other an entry.
    /// </summary>
    Task<ApiResponse<TournamentPredictionResultsDto>> FinalizeTournamentPredictionsAsync(
        Guid tournamentId,
        Guid? championPlayerProfileId,
        Guid? championEntryId);
}
