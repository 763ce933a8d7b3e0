/*
 * Declares the authentication contract: registration, login and refresh return ApiResponse-wrapped
 * results, while profile, password and token calls are keyed by a user id string.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Auth;

namespace DorlaLio.Application.Interfaces;

public interface IAuthService
{
    Task<ApiResponse<RegisterResultDto>> RegisterAsync(RegisterRequest request);
    /// <summary>
    /// ipAddress and userAgent default to null, so callers without request details can still call
    /// it.
    /// </summary>
    Task<ApiResponse<AuthResponse>> LoginAsync(LoginRequest request, string? ipAddress = null, string? userAgent = null);
    Task<ApiResponse<AuthResponse>> RefreshAsync(string refreshToken, string? ipAddress = null, string? userAgent = null);
    /// <summary>
    /// Returns a bare Task, so callers get no success flag back.
    /// </summary>
    Task RevokeRefreshTokensAsync(string userId);
    Task<ApiResponse<UserDto>> GetCurrentUserAsync(string userId);
    Task<ApiResponse<UserDto>> UpdateProfileAsync(string userId, UpdateProfileRequest request);
    Task<ApiResponse<bool>> ChangePasswordAsync(string userId, ChangePasswordRequest request);
}
