/*
 * Declares player profile listing, lookup by profile id or user id, creation, update and a paged
 * leaderboard, each wrapped in ApiResponse.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Players;

namespace DorlaLio.Application.Interfaces;

public interface IPlayerService
{
    /// <summary>
    /// userId and search are optional and both default to null.
    /// </summary>
    Task<ApiResponse<PagedResult<PlayerProfileDto>>> GetPlayersAsync(int page, int pageSize, string? userId = null, string? search = null);
    Task<ApiResponse<PlayerProfileDto>> GetPlayerByIdAsync(Guid id, string? userId = null);
    Task<ApiResponse<PlayerProfileDto>> GetPlayerByUserIdAsync(string userId);
    Task<ApiResponse<PlayerProfileDto>> CreateProfileAsync(CreatePlayerProfileRequest request, string userId);
    /// <summary>
    /// Unlike CreateProfileAsync, this also takes the caller's role string.
    /// </summary>
    Task<ApiResponse<PlayerProfileDto>> UpdateProfileAsync(Guid id, UpdatePlayerProfileRequest request, string userId, string userRole);
    /// <summary>
    /// page and pageSize default to 1 and 20.
    /// </summary>
    Task<ApiResponse<PagedResult<LeaderboardEntryDto>>> GetLeaderboardAsync(int page = 1, int pageSize = 20);
}
