/*
 * Handles forgotten-password requests and the resets that follow, over two channels: an emailed
 * Identity reset link or a six-digit code sent by WhatsApp. ForgotPasswordAsync throttles each
 * normalized identifier using the challenge rows it writes, looks the user up by email or
 * normalized phone, and sends on the chosen channel. ResetPasswordAsync then picks the email-token
 * path or the OTP path depending on which request fields are filled. PasswordResetChallenge rows
 * serve both as rate-limit history and, for WhatsApp, as the store for hashed codes, attempt
 * counts and consumption marks. Outbound log entries are only added to the shared change tracker
 * and reach the database with a later SaveChangesAsync.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Auth;
using DorlaLio.Application.Interfaces;
using DorlaLio.Application.Settings;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

public class PasswordResetService : IPasswordResetService
{
    /// <summary>
    /// Used both as the expiry of every challenge row and as the validity window of a WhatsApp
    /// code.
    /// </summary>
    private static readonly TimeSpan OtpLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Minimum gap between two requests for the same identifier key, measured from the newest
    /// challenge row's CreatedAt.
    /// </summary>
    private static readonly TimeSpan MinRequestInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Rolling one-hour cap: a sixth request within 60 minutes of five recorded ones is refused.
    /// </summary>
    private const int MaxRequestsPerHour = 5;
    /// <summary>
    /// Checked before the increment, so a challenge allows five code comparisons; the sixth
    /// verification request is refused without comparing.
    /// </summary>
    private const int MaxOtpAttempts = 5;
    /// <summary>
    /// Returned on every successful forgot-password path, whether or not an account matched, so the
    /// response does not reveal which identifiers exist.
    /// </summary>
    private const string GenericOkMessageAr = "إذا كان الحساب موجوداً، ستصلك تعليمات إعادة تعيين كلمة المرور خلال لحظات.";

    private readonly AppDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IEmailSender _emailSender;
    private readonly ISmmControlClient _smm;
    private readonly AppPublicSettings _appSettings;
    private readonly ILogger<PasswordResetService> _logger;

    public PasswordResetService(
        AppDbContext db,
        UserManager<ApplicationUser> userManager,
        IEmailSender emailSender,
        ISmmControlClient smm,
        IOptions<AppPublicSettings> appSettings,
        ILogger<PasswordResetService> logger)
    {
        _db = db;
        _userManager = userManager;
        _emailSender = emailSender;
        _smm = smm;
        // Options are read once here; later changes to the bound settings are not seen by this
        // instance.
        _appSettings = appSettings.Value;
        _logger = logger;
    }

    public async Task<ApiResponse<ForgotPasswordResultDto>> ForgotPasswordAsync(
        ForgotPasswordRequest request,
        CancellationToken cancellationToken = default)
    {
        var raw = (request.EmailOrPhone ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return ApiResponse<ForgotPasswordResultDto>.Fail("أدخل البريد الإلكتروني أو رقم الموبايل.");
        }

        // The key is built from the raw input rather than the found user, so throttling applies
        // equally to unknown identifiers.
        var key = BuildIdentifierKey(raw);
        if (await IsRateLimitedAsync(key, cancellationToken))
        {
            return ApiResponse<ForgotPasswordResultDto>.Fail("انتظر دقيقة قبل إعادة المحاولة، وبحد أقصى 5 طلبات في الساعة.");
        }

        // Every request that passes the checks records this row, even without a match, because
        // IsRateLimitedAsync counts these rows.
        var probe = new PasswordResetChallenge
        {
            Id = Guid.NewGuid(),
            IdentifierKey = key,
            Channel = request.Channel,
            ExpiresAt = DateTime.UtcNow.Add(OtpLifetime),
            CreatedAt = DateTime.UtcNow
        };

        var user = await FindUserAsync(raw, cancellationToken);
        // RequiresOtp depends only on the requested channel, so the result is the same whether or
        // not a user exists.
        var result = new ForgotPasswordResultDto { Channel = request.Channel, RequiresOtp = request.Channel == PasswordResetChannel.WhatsApp };

        if (user is null)
        {
            // No account matched: the row is stored without UserId or CodeHash, so it only feeds
            // the rate limiter and can never satisfy an OTP lookup.
            _db.PasswordResetChallenges.Add(probe);
            await _db.SaveChangesAsync(cancellationToken);
            return ApiResponse<ForgotPasswordResultDto>.Ok(result, GenericOkMessageAr);
        }

        probe.UserId = user.Id;

        try
        {
            if (request.Channel == PasswordResetChannel.Email)
            {
                // The challenge is added only after the email send returns; if the send throws,
                // the catch block adds it so the request still counts toward the limit.
                await SendEmailResetAsync(user, cancellationToken);
                _db.PasswordResetChallenges.Add(probe);
                await LogOutboundAsync(OutboundMessageChannel.Email, user.Email ?? raw, user.Id, user.FullName, WhatsAppMessageStatus.Sent, cancellationToken);
                await _db.SaveChangesAsync(cancellationToken);
                return ApiResponse<ForgotPasswordResultDto>.Ok(result, GenericOkMessageAr);
            }

            // The phone is taken from the stored user, not from the request, so an email
            // identifier can still lead to a WhatsApp send.
            var phone = NormalizePhone(user.PhoneNumber);
            if (phone is null)
            {
                // A user without a usable phone gets the same generic reply; the row has no
                // CodeHash and is ignored by ResetWithOtpAsync.
                _db.PasswordResetChallenges.Add(probe);
                await _db.SaveChangesAsync(cancellationToken);
                return ApiResponse<ForgotPasswordResultDto>.Ok(result, GenericOkMessageAr);
            }

            // Upper bound is exclusive, giving 100000 to 999999, which always has six digits and
            // matches the check in ResetWithOtpAsync.
            var otp = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            // Only the SHA-256 hash of the code is persisted; the plain code exists just long
            // enough to be sent.
            probe.CodeHash = HashCode(otp);
            probe.ExpiresAt = DateTime.UtcNow.Add(OtpLifetime);
            _db.PasswordResetChallenges.Add(probe);
            // The challenge is saved before sending so that a code the user receives always has a
            // stored hash to verify against.
            await _db.SaveChangesAsync(cancellationToken);

            var sent = await SendWhatsAppOtpAsync(phone, otp, user, cancellationToken);
            if (!sent)
            {
                // A failed send still ends in the generic success reply; the failure is recorded
                // through the outbound logs written by SendWhatsAppOtpAsync.
                _logger.LogWarning("WhatsApp OTP send failed for user {UserId}", user.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Forgot-password send failed for user {UserId} channel {Channel}", user.Id, request.Channel);
            if (request.Channel == PasswordResetChannel.Email)
            {
                await LogOutboundAsync(OutboundMessageChannel.Email, user.Email ?? raw, user.Id, user.FullName, WhatsAppMessageStatus.Failed, cancellationToken, ex.Message);
            }

            // The probe may already be tracked if the exception came after Add, for example from
            // SaveChangesAsync or the WhatsApp send; adding it twice would throw.
            if (!_db.PasswordResetChallenges.Local.Any(c => c.Id == probe.Id))
            {
                _db.PasswordResetChallenges.Add(probe);
            }

            try
            {
                await _db.SaveChangesAsync(cancellationToken);
            }
            catch
            {
                // ignore duplicate / save failures on failed request
            }
        }

        return ApiResponse<ForgotPasswordResultDto>.Ok(result, GenericOkMessageAr);
    }

    public async Task<ApiResponse<bool>> ResetPasswordAsync(
        ResetPasswordRequest request,
        CancellationToken cancellationToken = default)
    {
        // Surrounding whitespace is trimmed before the length check, so "  abc  " counts as 3
        // characters and is rejected.
        var newPassword = (request.NewPassword ?? string.Empty).Trim();
        if (newPassword.Length < 6)
        {
            return ApiResponse<bool>.Fail("كلمة المرور يجب أن تكون 6 أحرف على الأقل.");
        }

        // The email-token path takes priority: a request carrying both a token and an OTP is
        // handled only as an email reset.
        if (!string.IsNullOrWhiteSpace(request.Token) && !string.IsNullOrWhiteSpace(request.Email))
        {
            return await ResetWithEmailTokenAsync(request.Email.Trim(), request.Token.Trim(), newPassword);
        }

        if (!string.IsNullOrWhiteSpace(request.Otp) && !string.IsNullOrWhiteSpace(request.EmailOrPhone))
        {
            return await ResetWithOtpAsync(request.EmailOrPhone.Trim(), request.Otp.Trim(), newPassword, cancellationToken);
        }

        return ApiResponse<bool>.Fail("بيانات إعادة التعيين غير مكتملة.");
    }

    private async Task<ApiResponse<bool>> ResetWithEmailTokenAsync(string email, string token, string newPassword)
    {
        var user = await _userManager.FindByEmailAsync(email);
        if (user is null)
        {
            return ApiResponse<bool>.Fail("رابط إعادة التعيين غير صالح أو منتهي.");
        }

        // Links built by SendEmailResetAsync escape the token; the unescaped form is tried first,
        // then the raw value only if unescaping changed it.
        var decoded = Uri.UnescapeDataString(token);
        var identityResult = await _userManager.ResetPasswordAsync(user, decoded, newPassword);
        if (!identityResult.Succeeded && decoded != token)
        {
            identityResult = await _userManager.ResetPasswordAsync(user, token, newPassword);
        }

        if (!identityResult.Succeeded)
        {
            return ApiResponse<bool>.Fail("رابط إعادة التعيين غير صالح أو منتهي.", identityResult.Errors.Select(e => e.Description));
        }

        // After a successful reset every unrevoked refresh token of the user is revoked directly
        // in the database, without the change tracker.
        await _db.RefreshTokens.Where(t => t.UserId == user.Id && t.RevokedAt == null).ExecuteUpdateAsync(s => s.SetProperty(t => t.RevokedAt, DateTime.UtcNow));
        return ApiResponse<bool>.Ok(true);
    }

    private async Task<ApiResponse<bool>> ResetWithOtpAsync(
        string emailOrPhone,
        string otp,
        string newPassword,
        CancellationToken cancellationToken)
    {
        // Rejects anything other than exactly six ASCII-free decimal digits before any database
        // work, e.g. "12345" or "12a456".
        if (!Regex.IsMatch(otp, @"^\d{6}$"))
        {
            return ApiResponse<bool>.Fail("رمز التحقق غير صحيح.");
        }

        var user = await FindUserAsync(emailOrPhone, cancellationToken);
        if (user is null)
        {
            return ApiResponse<bool>.Fail("رمز التحقق غير صحيح أو منتهي.");
        }

        // The key is needed only further down, to consume other challenges recorded under the same
        // identifier.
        var key = BuildIdentifierKey(emailOrPhone);
        var now = DateTime.UtcNow;

        // Challenges are matched by user, not by identifier key, so a code requested via email can
        // be redeemed with the phone number and vice versa; only the newest live WhatsApp
        // challenge is considered.
        var challenge = await _db.PasswordResetChallenges
            .Where(c => c.UserId == user.Id
                && c.Channel == PasswordResetChannel.WhatsApp
                && c.ConsumedAt == null
                && c.ExpiresAt > now
                && c.CodeHash != null)
            .OrderByDescending(c => c.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        if (challenge is null)
        {
            return ApiResponse<bool>.Fail("رمز التحقق غير صحيح أو منتهي.");
        }

        if (challenge.AttemptCount >= MaxOtpAttempts)
        {
            return ApiResponse<bool>.Fail("تم تجاوز عدد المحاولات. اطلب رمزاً جديداً.");
        }

        // The increment is saved on a wrong code, so each failed guess uses up one of the five
        // attempts.
        challenge.AttemptCount++;

        // Both sides are 64-character uppercase hex strings from HashCode, so the length check
        // passes and the comparison runs in constant time.
        if (!FixedTimeEquals(challenge.CodeHash!, HashCode(otp)))
        {
            await _db.SaveChangesAsync(cancellationToken);
            return ApiResponse<bool>.Fail("رمز التحقق غير صحيح أو منتهي.");
        }

        // The OTP has already proved ownership, so a fresh Identity token is generated and used at
        // once; Identity's password rules still apply and can fail here.
        var identityToken = await _userManager.GeneratePasswordResetTokenAsync(user);
        var identityResult = await _userManager.ResetPasswordAsync(user, identityToken, newPassword);
        if (!identityResult.Succeeded)
        {
            return ApiResponse<bool>.Fail("تعذر تحديث كلمة المرور.", identityResult.Errors.Select(e => e.Description));
        }

        // The used challenge and every other open WhatsApp challenge for this user or identifier
        // key are consumed, so older codes cannot be reused.
        challenge.ConsumedAt = now;
        foreach (var other in await _db.PasswordResetChallenges
            .Where(c => c.Id != challenge.Id
                && c.ConsumedAt == null
                && c.Channel == PasswordResetChannel.WhatsApp
                && (c.UserId == user.Id || c.IdentifierKey == key))
            .ToListAsync(cancellationToken))
        {
            other.ConsumedAt = now;
        }

        // This update runs immediately in the database, before the tracked challenge changes are
        // saved on the next line.
        await _db.RefreshTokens.Where(t => t.UserId == user.Id && t.RevokedAt == null).ExecuteUpdateAsync(s => s.SetProperty(t => t.RevokedAt, DateTime.UtcNow), cancellationToken);
        await _db.SaveChangesAsync(cancellationToken);
        return ApiResponse<bool>.Ok(true);
    }

    private async Task SendEmailResetAsync(ApplicationUser user, CancellationToken cancellationToken)
    {
        // Identity's token goes into the link escaped, which is why ResetWithEmailTokenAsync
        // unescapes it first.
        var token = await _userManager.GeneratePasswordResetTokenAsync(user);
        var baseUrl = (_appSettings.PublicWebUrl ?? "https://tennis.example").TrimEnd('/');
        var resetLink = $"{baseUrl}/auth/reset-password?email={Uri.EscapeDataString(user.Email ?? string.Empty)}&token={Uri.EscapeDataString(token)}";

        var subject = "إعادة تعيين كلمة المرور — Eclipse Tennis";
        var body = $"مرحباً {user.FullName},\n\nلقد طلبت إعادة تعيين كلمة المرور لحسابك على منصة Eclipse Tennis.\n\n"
            + $"افتح الرابط التالي خلال ساعة لتعيين كلمة مرور جديدة:\n{resetLink}\n\n"
            + "للدخول بعد التعيين: https://club-portal.example\n\n"
            + "إذا لم تطلب ذلك، تجاهل هذه الرسالة.\n";

        await _emailSender.SendAsync(user.Email!, subject, body, cancellationToken);
    }

    private async Task<bool> SendWhatsAppOtpAsync(
        string phoneDigits,
        string otp,
        ApplicationUser user,
        CancellationToken cancellationToken)
    {
        // Only the first settings row is read; a missing row, a disabled flag or empty credentials
        // are all treated as "not configured".
        var settings = await _db.WhatsAppSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        if (settings is null || !settings.IsEnabled || string.IsNullOrWhiteSpace(settings.InstanceId) || string.IsNullOrWhiteSpace(settings.AccessToken))
        {
            await LogOutboundAsync(OutboundMessageChannel.WhatsApp, phoneDigits, user.Id, user.FullName, WhatsAppMessageStatus.Failed, cancellationToken, "WhatsApp is not configured.");
            // Saves here so that the failure log, and anything else tracked by the caller, is
            // persisted even though no message is sent.
            await _db.SaveChangesAsync(cancellationToken);
            return false;
        }

        var body = $"رمز إعادة تعيين كلمة المرور لمنصة Eclipse Tennis:\n{otp}\n\n"
            + "صالح لمدة 10 دقائق. لا تشاركه مع أحد.\n\n"
            + "بعد تعيين كلمة المرور ادخل من: https://club-portal.example";

        var send = await _smm.SendTextAsync(settings.ApiBaseUrl, settings.InstanceId, settings.AccessToken, phoneDigits, body, cancellationToken);

        // The same id links the WhatsApp message record to its outbound log entry through
        // WhatsAppOutboundMessageId.
        var messageId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        _db.WhatsAppOutboundMessages.Add(new WhatsAppOutboundMessage
        {
            Id = messageId,
            UserId = user.Id,
            PhoneNumber = phoneDigits,
            Purpose = OutboundMessagePurpose.PasswordReset,
            MessageBody = body,
            Status = send.Success ? WhatsAppMessageStatus.Sent : WhatsAppMessageStatus.Failed,
            ScheduledSendAt = now,
            SentAt = send.Success ? now : null,
            LastError = send.Success ? null : send.Error,
            CreatedAt = now
        });

        await LogOutboundAsync(
            OutboundMessageChannel.WhatsApp,
            phoneDigits,
            user.Id,
            user.FullName,
            send.Success ? WhatsAppMessageStatus.Sent : WhatsAppMessageStatus.Failed,
            cancellationToken,
            send.Error,
            messageId);

        await _db.SaveChangesAsync(cancellationToken);
        return send.Success;
    }

    private async Task LogOutboundAsync(
        OutboundMessageChannel channel,
        string recipient,
        string userId,
        string recipientName,
        WhatsAppMessageStatus status,
        CancellationToken cancellationToken,
        string? error = null,
        Guid? whatsAppMessageId = null)
    {
        // Only adds to the change tracker; nothing is written until the caller runs
        // SaveChangesAsync.
        _db.OutboundMessageLogs.Add(new OutboundMessageLog
        {
            Id = Guid.NewGuid(),
            Channel = channel,
            Purpose = OutboundMessagePurpose.PasswordReset,
            Recipient = recipient,
            RecipientName = recipientName,
            UserId = userId,
            Subject = channel == OutboundMessageChannel.Email ? "Password reset" : null,
            Body = channel == OutboundMessageChannel.Email ? "Password reset link" : "Password reset OTP",
            Status = status,
            WhatsAppOutboundMessageId = whatsAppMessageId,
            LastError = error,
            SentAt = status == WhatsAppMessageStatus.Sent ? DateTime.UtcNow : null,
            CreatedAt = DateTime.UtcNow
        });
        // Keeps the async signature with no real awaited work.
        await Task.CompletedTask;
    }

    private async Task<bool> IsRateLimitedAsync(string key, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        // Newest CreatedAt for the key, cast to nullable so an identifier with no rows yields null
        // instead of a default date.
        var last = await _db.PasswordResetChallenges
            .Where(c => c.IdentifierKey == key)
            .OrderByDescending(c => c.CreatedAt)
            .Select(c => (DateTime?)c.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // Example: a request 40 seconds after the last one for the same key is refused, regardless
        // of the hourly count.
        if (last.HasValue && now - last.Value < MinRequestInterval)
        {
            return true;
        }

        var hourAgo = now.AddHours(-1);
        var countInHour = await _db.PasswordResetChallenges
            .CountAsync(c => c.IdentifierKey == key && c.CreatedAt >= hourAgo, cancellationToken);

        return countInHour >= MaxRequestsPerHour;
    }

    /// <summary>
    /// A value containing '@' is treated as an email address; anything else is matched as a phone
    /// number.
    /// </summary>
    private async Task<ApplicationUser?> FindUserAsync(string emailOrPhone, CancellationToken cancellationToken)
    {
        if (emailOrPhone.Contains('@'))
        {
            return await _userManager.FindByEmailAsync(emailOrPhone);
        }

        var digits = NormalizePhone(emailOrPhone);
        if (digits is null)
        {
            return null;
        }

        // Every user with a phone is loaded into memory because normalization cannot run in the
        // database query; the first user whose normalized phone matches wins.
        var candidates = await _userManager.Users
            .Where(u => u.PhoneNumber != null && u.PhoneNumber != "")
            .ToListAsync(cancellationToken);

        return candidates.FirstOrDefault(u => NormalizePhone(u.PhoneNumber) == digits);
    }

    private static string BuildIdentifierKey(string raw)
    {
        var trimmed = raw.Trim().ToLowerInvariant();
        if (trimmed.Contains('@'))
        {
            return "email:" + trimmed;
        }

        // Short numbers that NormalizePhone rejects still get a key from their raw digits, e.g.
        // "12345" becomes "phone:12345", so they are rate limited too.
        var digits = NormalizePhone(trimmed) ?? new string(trimmed.Where(char.IsDigit).ToArray());
        return "phone:" + digits;
    }

    internal static string? NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return null;
        }

        // Example: "010 1234 5678" gives "01012345678", the leading zero is replaced to give
        // "201012345678" (12 digits), which passes the length check.
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.StartsWith('0'))
        {
            digits = "20" + digits[1..];
        }

        // Fewer than ten digits after the rewrite, e.g. "12345", yields null, meaning no usable
        // phone.
        return digits.Length >= 10 ? digits : null;
    }

    private static string HashCode(string otp)
    {
        // Produces the uppercase hex SHA-256 of the UTF-8 code; the same code always produces the
        // same hash, which is what verification relies on.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(otp)));
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        // CryptographicOperations.FixedTimeEquals needs equal lengths to be meaningful, so
        // differing lengths return false first.
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }
}
