/*
 * Bodies and results for registration, login, token refresh, profile changes and password reset,
 * with the user summary returned inside AuthResponse. Password reset uses three shapes:
 * ForgotPasswordRequest picks a PasswordResetChannel, ForgotPasswordResultDto reports whether an
 * OTP is needed, and ResetPasswordRequest holds fields for either an emailed token or an OTP.
 */
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.DTOs.Auth;

public class RegisterRequest
{
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string Password { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
}

public class RegisterResultDto
{
    public string UserId { get; set; } = string.Empty;
    public bool PendingApproval { get; set; }
}

public class LoginRequest
{
    /// <summary>Email address or phone number.</summary>
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class RefreshTokenRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}

public class AuthResponse
{
    public string AccessToken { get; set; } = string.Empty;
    /// <summary>
    /// Each token has its own expiry, so the access token and the refresh token can lapse at
    /// different times.
    /// </summary>
    public DateTime AccessTokenExpiresAt { get; set; }
    public string RefreshToken { get; set; } = string.Empty;
    public DateTime RefreshTokenExpiresAt { get; set; }
    public UserDto User { get; set; } = new();
}

public class UserDto
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    /// <summary>
    /// Role is a single string and Roles is a list, so a user with several roles still has one Role
    /// value alongside the full list.
    /// </summary>
    public string Role { get; set; } = string.Empty;
    public List<string> Roles { get; set; } = [];
    public bool IsActive { get; set; }
    public bool CanChangeEmail { get; set; }
    public bool CanChangeDateOfBirth { get; set; }
}

public class UpdateProfileRequest
{
    /// <summary>
    /// All four fields are nullable, so any of them can be left out of the body.
    /// </summary>
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public DateTime? DateOfBirth { get; set; }
}

public class ChangePasswordRequest
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

public class ForgotPasswordRequest
{
    public string? EmailOrPhone { get; set; }
    public PasswordResetChannel Channel { get; set; }
}

public class ForgotPasswordResultDto
{
    public PasswordResetChannel Channel { get; set; }
    public bool RequiresOtp { get; set; }
}

public class ResetPasswordRequest
{
    /// <summary>
    /// All five fields are nullable; Email with Token and EmailOrPhone with Otp form two sets, so
    /// one body shape can carry either an emailed token or an OTP.
    /// </summary>
    public string? NewPassword { get; set; }
    public string? Email { get; set; }
    public string? Token { get; set; }
    public string? EmailOrPhone { get; set; }
    public string? Otp { get; set; }
}
