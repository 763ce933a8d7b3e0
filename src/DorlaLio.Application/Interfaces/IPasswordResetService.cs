using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Auth;

namespace DorlaLio.Application.Interfaces;

/// <summary>
/// The 60-minute token lifetime means a link sent at 10:00 stops working at 11:00. Both methods
/// give the same answer for unknown accounts or tokens, so neither can be used to probe whether an
/// account exists.
/// </summary>
public interface IPasswordResetService
{
    /// <summary>
    /// Always returns success when the email format is valid — never reveals
    /// whether the address has an account. If an account exists, an email
    /// is sent with a one-shot token (60-min lifetime).
    /// </summary>
    Task<ApiResponse<ForgotPasswordResultDto>> ForgotPasswordAsync(
        ForgotPasswordRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates the token (hash + expiry + use), updates the user's password,
    /// stamps the token as Used, and revokes all refresh tokens (forcing
    /// re-login on every device).
    /// Returns 400 for any token issue without distinguishing why
    /// (expired / already used / never issued).
    /// </summary>
    Task<ApiResponse<bool>> ResetPasswordAsync(
        ResetPasswordRequest request, CancellationToken cancellationToken = default);
}
