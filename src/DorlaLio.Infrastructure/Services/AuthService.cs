/*
 * Handles accounts and sign-in. Registration creates a pending player account with its profile,
 * login accepts an email or a phone number, and refresh swaps a valid refresh token for a new
 * pair. LoginAsync and RefreshAsync both finish in IssueTokensAsync, which signs an access token
 * carrying the resolved role claims, stores a hashed refresh token and saves the context, so
 * changes queued earlier are written with it. Profile updates let email and date of birth change
 * only once each.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Auth;
using DorlaLio.Application.Interfaces;
using DorlaLio.Application.Settings;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

public class AuthService : IAuthService
{
    /// <summary>
    /// Access tokens last one hour. Refresh tokens last thirty days and are rotated on each use.
    /// </summary>
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(60);
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);

    private readonly AppDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly JwtSettings _jwt;
    private readonly IWhatsAppMarketingService _whatsAppMarketing;

    public AuthService(AppDbContext db, UserManager<ApplicationUser> userManager, IOptions<JwtSettings> jwt, IWhatsAppMarketingService whatsAppMarketing)
    {
        _db = db;
        _userManager = userManager;
        _jwt = jwt.Value;
        _whatsAppMarketing = whatsAppMarketing;
    }

    /// <summary>
    /// Creates the identity user, saved by UserManager, then a separate player profile with
    /// placeholder ranking 9999 and country. The account starts pending approval, so LoginAsync
    /// refuses it until approved. A duplicate email is refused up front, and the email doubles as
    /// the user name.
    /// </summary>
    public async Task<ApiResponse<RegisterResultDto>> RegisterAsync(RegisterRequest request)
    {
        var email = (request.Email ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(request.FullName) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(request.Password))
            return ApiResponse<RegisterResultDto>.Fail("Full name, email and password are required.");
        if (await _userManager.FindByEmailAsync(email) != null)
            return ApiResponse<RegisterResultDto>.Fail("An account with this email already exists.");

        var user = new ApplicationUser
        {
            UserName = email,
            Email = email,
            PhoneNumber = string.IsNullOrWhiteSpace(request.PhoneNumber) ? null : request.PhoneNumber.Trim(),
            FullName = request.FullName.Trim(),
            Role = UserRole.Player.ToString(),
            PendingApproval = true
        };
        var created = await _userManager.CreateAsync(user, request.Password);
        if (!created.Succeeded)
            return ApiResponse<RegisterResultDto>.Fail("Registration failed.", created.Errors.Select(e => e.Description));

        _db.PlayerProfiles.Add(new PlayerProfile
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            FullNameAr = user.FullName,
            Ranking = 9999,
            Country = "—",
            AvatarUrl = string.IsNullOrWhiteSpace(request.AvatarUrl) ? null : request.AvatarUrl.Trim(),
            CreatedAt = DateTime.UtcNow
        });
        await _db.SaveChangesAsync();

        try { await _whatsAppMarketing.QueueAdminNewRegistrationAlertAsync(user.Id); }
        catch { /* never block registration on messaging failure */ }

        return ApiResponse<RegisterResultDto>.Ok(new RegisterResultDto { UserId = user.Id, PendingApproval = true },
            "Registration received. Your account is awaiting admin approval.");
    }

    public async Task<ApiResponse<AuthResponse>> LoginAsync(LoginRequest request, string? ipAddress = null, string? userAgent = null)
    {
        var user = await FindByEmailOrPhoneAsync((request.Email ?? string.Empty).Trim());
        // Refused before the password is checked, so no password is tested while the lockout
        // lasts.
        if (user != null && await _userManager.IsLockedOutAsync(user))
            return ApiResponse<AuthResponse>.Fail("Too many failed sign-in attempts. Try again later.");
        if (user == null || !await _userManager.CheckPasswordAsync(user, request.Password ?? string.Empty))
        {
            // Each wrong password for a known account adds to its failed-attempt count. An unknown
            // login gets the same message.
            if (user != null)
                await _userManager.AccessFailedAsync(user);
            return ApiResponse<AuthResponse>.Fail("Invalid email or password.");
        }
        // A correct password clears the failed count, even when the account is then refused as
        // pending or disabled.
        await _userManager.ResetAccessFailedCountAsync(user);
        if (user.PendingApproval)
            return ApiResponse<AuthResponse>.Fail("Your account is awaiting admin approval.");
        if (!user.IsActive)
            return ApiResponse<AuthResponse>.Fail("Your account is disabled.");

        // Only queued here. IssueTokensAsync's SaveChangesAsync writes it together with the new
        // refresh token.
        _db.UserLoginEvents.Add(new UserLoginEvent
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            FullName = user.FullName,
            Email = user.Email,
            OccurredAt = DateTime.UtcNow
        });

        return ApiResponse<AuthResponse>.Ok(await IssueTokensAsync(user, ipAddress, userAgent));
    }

    /// <summary>
    /// The client sends the raw token, but only its SHA-256 hash is stored, so the lookup is by
    /// hash. The token must exist, be unrevoked and unexpired, and its user must still be active
    /// and approved.
    /// </summary>
    public async Task<ApiResponse<AuthResponse>> RefreshAsync(string refreshToken, string? ipAddress = null, string? userAgent = null)
    {
        var hash = Hash(refreshToken ?? string.Empty);
        var now = DateTime.UtcNow;
        var stored = await _db.RefreshTokens.FirstOrDefaultAsync(t => t.TokenHash == hash);
        var user = stored == null ? null : await _userManager.FindByIdAsync(stored.UserId);
        if (stored == null || stored.RevokedAt != null || stored.ExpiresAt <= now
            || user == null || !user.IsActive || user.PendingApproval)
            return ApiResponse<AuthResponse>.Fail("Invalid or expired refresh token.");

        // Revoking the used token rotates it. The change is saved with the new token inside
        // IssueTokensAsync, so each refresh token works once.
        stored.RevokedAt = now;
        return ApiResponse<AuthResponse>.Ok(await IssueTokensAsync(user, ipAddress, userAgent));
    }

    public async Task RevokeRefreshTokensAsync(string userId)
    {
        var now = DateTime.UtcNow;
        // Runs as one UPDATE in the database, outside the change tracker, so no SaveChangesAsync
        // is needed. Tokens already revoked keep their original time.
        await _db.RefreshTokens
            .Where(t => t.UserId == userId && t.RevokedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.RevokedAt, now));
    }

    public async Task<ApiResponse<UserDto>> GetCurrentUserAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
            return ApiResponse<UserDto>.Fail("User not found.");

        return ApiResponse<UserDto>.Ok(user.ToDto(await UserRoleResolver.ResolveAsync(_db, user)));
    }

    /// <summary>
    /// Only non-blank fields change, and a phone given as blank clears it. Email and date of birth
    /// can each change once, tracked by flags on the user.
    /// </summary>
    public async Task<ApiResponse<UserDto>> UpdateProfileAsync(string userId, UpdateProfileRequest request)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
            return ApiResponse<UserDto>.Fail("User not found.");

        if (!string.IsNullOrWhiteSpace(request.FullName))
            user.FullName = request.FullName.Trim();
        if (request.PhoneNumber != null)
            user.PhoneNumber = string.IsNullOrWhiteSpace(request.PhoneNumber) ? null : request.PhoneNumber.Trim();

        var email = request.Email?.Trim();
        // A difference in case alone is not a change. A real change must use a free email, which
        // also becomes the user name.
        if (!string.IsNullOrEmpty(email) && !string.Equals(email, user.Email, StringComparison.OrdinalIgnoreCase))
        {
            if (user.HasChangedEmail)
                return ApiResponse<UserDto>.Fail("The email can only be changed once.");
            if (await _userManager.FindByEmailAsync(email) != null)
                return ApiResponse<UserDto>.Fail("An account with this email already exists.");
            user.Email = email;
            user.UserName = email;
            user.HasChangedEmail = true;
        }

        if (request.DateOfBirth.HasValue)
        {
            // Date of birth lives on the player profile, so accounts without one cannot set it.
            // Only the date part is compared and stored.
            var profile = await _db.PlayerProfiles.FirstOrDefaultAsync(p => p.UserId == user.Id);
            if (profile == null)
                return ApiResponse<UserDto>.Fail("Only players have a date of birth.");
            if (profile.DateOfBirth?.Date != request.DateOfBirth.Value.Date)
            {
                if (user.HasChangedDateOfBirth)
                    return ApiResponse<UserDto>.Fail("The date of birth can only be changed once.");
                profile.DateOfBirth = request.DateOfBirth.Value.Date;
                user.HasChangedDateOfBirth = true;
            }
        }

        // User fields are saved through UserManager. The profile's date of birth needs the
        // separate SaveChangesAsync after it.
        var updated = await _userManager.UpdateAsync(user);
        if (!updated.Succeeded)
            return ApiResponse<UserDto>.Fail("Profile could not be updated.", updated.Errors.Select(e => e.Description));
        await _db.SaveChangesAsync();

        return ApiResponse<UserDto>.Ok(user.ToDto(await UserRoleResolver.ResolveAsync(_db, user)), "Profile updated.");
    }

    public async Task<ApiResponse<bool>> ChangePasswordAsync(string userId, ChangePasswordRequest request)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
            return ApiResponse<bool>.Fail("User not found.");

        // Identity checks the current password and the new one's rules, and its error descriptions
        // are returned as the failure details.
        var changed = await _userManager.ChangePasswordAsync(user, request.CurrentPassword ?? string.Empty, request.NewPassword ?? string.Empty);
        if (!changed.Succeeded)
            return ApiResponse<bool>.Fail("Password could not be changed.", changed.Errors.Select(e => e.Description));

        return ApiResponse<bool>.Ok(true, "Password changed.");
    }

    /// <summary>
    /// Input with '@' is treated as an email; otherwise only its digits count. For example, "+966
    /// (50) 123" becomes "96650123" and matches a stored "966-50-123". Every user with a phone is
    /// loaded and compared in memory, and the first match wins.
    /// </summary>
    private async Task<ApplicationUser?> FindByEmailOrPhoneAsync(string emailOrPhone)
    {
        if (emailOrPhone.Contains('@'))
            return await _userManager.FindByEmailAsync(emailOrPhone);

        var digits = new string(emailOrPhone.Where(char.IsDigit).ToArray());
        // With no digits there is no phone to match.
        if (digits.Length == 0)
            return null;
        var candidates = await _userManager.Users.Where(u => u.PhoneNumber != null && u.PhoneNumber != "").ToListAsync();
        return candidates.FirstOrDefault(u => new string(u.PhoneNumber!.Where(char.IsDigit).ToArray()) == digits);
    }

    /// <summary>
    /// Roles are resolved once and serve both the role claims and the returned user.
    /// </summary>
    private async Task<AuthResponse> IssueTokensAsync(ApplicationUser user, string? ipAddress, string? userAgent)
    {
        var roles = await UserRoleResolver.ResolveAsync(_db, user);
        var now = DateTime.UtcNow;

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id),
            new(ClaimTypes.Name, user.FullName),
            new(ClaimTypes.Email, user.Email ?? string.Empty)
        };
        claims.AddRange(roles.Select(r => new Claim(ClaimTypes.Role, r)));

        // The token is signed with HMAC-SHA256 using the configured secret; issuer and audience
        // come from JwtSettings.
        var accessToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Issuer = _jwt.Issuer,
            Audience = _jwt.Audience,
            Expires = now.Add(AccessTokenLifetime),
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwt.Secret)), SecurityAlgorithms.HmacSha256)
        });

        // 64 random bytes, Base64-encoded to 88 characters. Only their hash is stored.
        var refreshToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        // IP address and user agent are cut to 64 and 300 characters.
        _db.RefreshTokens.Add(new RefreshToken
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            TokenHash = Hash(refreshToken),
            ExpiresAt = now.Add(RefreshTokenLifetime),
            IpAddress = ipAddress?.Length > 64 ? ipAddress[..64] : ipAddress,
            UserAgent = userAgent?.Length > 300 ? userAgent[..300] : userAgent,
            CreatedAt = now
        });
        // Also persists anything queued earlier in this context, such as a login event or a
        // revoked token.
        await _db.SaveChangesAsync();

        return new AuthResponse
        {
            AccessToken = accessToken,
            AccessTokenExpiresAt = now.Add(AccessTokenLifetime),
            RefreshToken = refreshToken,
            RefreshTokenExpiresAt = now.Add(RefreshTokenLifetime),
            User = user.ToDto(roles)
        };
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 text. The same function must serve both storing
    /// and lookup.
    /// </summary>
    private static string Hash(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
