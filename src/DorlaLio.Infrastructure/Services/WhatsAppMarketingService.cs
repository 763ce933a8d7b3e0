using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Marketing;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

/// <summary>
/// Settings, templates and campaigns for outbound WhatsApp and email. Campaign and event messages
/// are only queued here and are sent later by ProcessDueMessagesAsync. Each send is recorded in
/// OutboundMessageLogs.
/// </summary>
public class WhatsAppMarketingService : IWhatsAppMarketingService
{
    private readonly AppDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ISmmControlClient _smm;
    private readonly IEmailSender _emailSender;

    public WhatsAppMarketingService(AppDbContext db, UserManager<ApplicationUser> userManager, ISmmControlClient smm, IEmailSender emailSender)
    {
        _db = db;
        _userManager = userManager;
        _smm = smm;
        _emailSender = emailSender;
    }

    // ---- Account settings

    public async Task<WhatsAppSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default)
        => ToDto(await _db.WhatsAppSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken) ?? new WhatsAppSettings());

    public async Task<WhatsAppSettingsDto> UpdateSettingsAsync(UpdateWhatsAppSettingsRequest request, CancellationToken cancellationToken = default)
    {
        // The first settings row is treated as the only one, and it is created on the first
        // update.
        var settings = await _db.WhatsAppSettings.FirstOrDefaultAsync(cancellationToken);
        if (settings is null)
            _db.WhatsAppSettings.Add(settings = new WhatsAppSettings());
        settings.IsEnabled = request.IsEnabled;
        // A null field keeps the stored value, while an empty string clears it. This lets clients,
        // who only see the masked token, save other fields without resending it.
        settings.ApiBaseUrl = request.ApiBaseUrl?.Trim() ?? settings.ApiBaseUrl;
        settings.InstanceId = request.InstanceId?.Trim() ?? settings.InstanceId;
        settings.AccessToken = request.AccessToken?.Trim() ?? settings.AccessToken;
        await _db.SaveChangesAsync(cancellationToken);
        return ToDto(settings);
    }

    public async Task<EmailSettingsDto> GetEmailSettingsAsync(CancellationToken cancellationToken = default)
        => ToDto(await _db.EmailSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken) ?? new EmailSettings());

    public async Task<EmailSettingsDto> UpdateEmailSettingsAsync(UpdateEmailSettingsRequest request, CancellationToken cancellationToken = default)
    {
        var settings = await _db.EmailSettings.FirstOrDefaultAsync(cancellationToken);
        if (settings is null)
            _db.EmailSettings.Add(settings = new EmailSettings());
        // Unlike the WhatsApp settings, these fields are overwritten even when null. Only the
        // password is kept when the request omits it.
        settings.IsEnabled = request.IsEnabled;
        settings.SmtpHost = request.SmtpHost?.Trim();
        settings.SmtpPort = request.SmtpPort;
        settings.SmtpUseSsl = request.SmtpUseSsl;
        settings.SmtpUsername = request.SmtpUsername?.Trim();
        settings.SmtpPassword = request.SmtpPassword ?? settings.SmtpPassword;
        settings.FromEmail = request.FromEmail?.Trim();
        settings.FromName = request.FromName?.Trim();
        await _db.SaveChangesAsync(cancellationToken);
        return ToDto(settings);
    }

    // ---- QR-link account connection

    public async Task<WhatsAppQrCodeDto> StartWhatsAppLinkAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _db.WhatsAppSettings.FirstOrDefaultAsync(cancellationToken);
        if (settings is null || string.IsNullOrWhiteSpace(settings.ApiBaseUrl))
            throw new InvalidOperationException("Set the WhatsApp API base URL and access token first.");

        // Each start creates a new instance and replaces the stored InstanceId. The id is saved
        // before the QR fetch, so it stays stored even if that fetch fails.
        settings.InstanceId = await _smm.CreateInstanceAsync(settings.ApiBaseUrl, settings.AccessToken ?? string.Empty, cancellationToken);
        await _db.SaveChangesAsync(cancellationToken);
        return await _smm.GetQrCodeAsync(settings.ApiBaseUrl, settings.InstanceId, settings.AccessToken ?? string.Empty, cancellationToken);
    }

    public async Task<WhatsAppQrCodeDto> RefreshWhatsAppQrAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _db.WhatsAppSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        if (settings is null || string.IsNullOrWhiteSpace(settings.InstanceId))
            throw new InvalidOperationException("No WhatsApp instance yet; start linking first.");

        return await _smm.GetQrCodeAsync(settings.ApiBaseUrl, settings.InstanceId, settings.AccessToken ?? string.Empty, cancellationToken);
    }

    public async Task<string> GetWhatsAppLinkStateAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _db.WhatsAppSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        if (settings is null || string.IsNullOrWhiteSpace(settings.InstanceId))
            return "error";

        return await _smm.GetLinkStateAsync(settings.ApiBaseUrl, settings.InstanceId, settings.AccessToken ?? string.Empty, cancellationToken);
    }

    // ---- Templates

    public async Task<IReadOnlyList<WhatsAppTemplateDto>> GetTemplatesAsync(CancellationToken cancellationToken = default)
        => (await _db.WhatsAppTemplates.AsNoTracking().OrderByDescending(t => t.CreatedAt).ToListAsync(cancellationToken)).Select(ToDto).ToList();

    public async Task<WhatsAppTemplateDto> CreateTemplateAsync(UpsertWhatsAppTemplateRequest request, CancellationToken cancellationToken = default)
    {
        var template = new WhatsAppTemplate { Id = Guid.NewGuid(), CreatedAt = DateTime.UtcNow };
        _db.WhatsAppTemplates.Add(template);
        return await SaveTemplateAsync(template, request, cancellationToken);
    }

    public async Task<WhatsAppTemplateDto> UpdateTemplateAsync(Guid id, UpsertWhatsAppTemplateRequest request, CancellationToken cancellationToken = default)
        => await SaveTemplateAsync(await FindTemplateAsync(id, cancellationToken), request, cancellationToken);

    public async Task DeleteTemplateAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var template = await FindTemplateAsync(id, cancellationToken);
        // A template that any campaign references cannot be deleted.
        if (await _db.WhatsAppCampaigns.AnyAsync(c => c.TemplateId == id, cancellationToken))
            throw new InvalidOperationException("The template is used by a campaign and cannot be deleted.");

        _db.WhatsAppTemplates.Remove(template);
        await _db.SaveChangesAsync(cancellationToken);
    }

    private async Task<WhatsAppTemplate> FindTemplateAsync(Guid id, CancellationToken cancellationToken)
        => await _db.WhatsAppTemplates.FirstOrDefaultAsync(t => t.Id == id, cancellationToken)
            ?? throw new InvalidOperationException("Template not found.");

    private async Task<WhatsAppTemplateDto> SaveTemplateAsync(WhatsAppTemplate template, UpsertWhatsAppTemplateRequest request, CancellationToken cancellationToken)
    {
        template.Name = request.Name.Trim();
        // The body is stored untrimmed so its line breaks and placeholders stay exactly as
        // entered.
        template.Body = request.Body;
        template.Category = request.Category;
        await _db.SaveChangesAsync(cancellationToken);
        return ToDto(template);
    }

    // ---- Campaigns

    public async Task<int> PreviewAudienceAsync(PreviewWhatsAppAudienceRequest request, CancellationToken cancellationToken = default)
        => (await SelectAudienceAsync(request, cancellationToken)).Count;

    public async Task<WhatsAppCampaignDto> LaunchCampaignAsync(LaunchWhatsAppCampaignRequest request, CancellationToken cancellationToken = default)
    {
        var template = await _db.WhatsAppTemplates.AsNoTracking().FirstOrDefaultAsync(t => t.Id == request.TemplateId, cancellationToken)
            ?? throw new InvalidOperationException("Template not found.");
        // Bodies are rendered per user at launch, so later template edits do not change messages
        // already queued.
        var audience = await SelectAudienceAsync(request, cancellationToken);
        if (audience.Count == 0)
            throw new InvalidOperationException("No recipients with a usable phone number.");

        var campaign = new WhatsAppCampaign
        {
            Id = Guid.NewGuid(),
            Name = string.IsNullOrWhiteSpace(request.Name) ? template.Name : request.Name.Trim(),
            TemplateId = template.Id,
            AudienceType = request.AudienceType,
            Role = request.Role?.ToString(),
            Status = WhatsAppCampaignStatus.Running,
            TotalRecipients = audience.Count,
            CreatedAt = DateTime.UtcNow
        };
        _db.WhatsAppCampaigns.Add(campaign);
        // Every message is queued Pending for now and saved with the campaign in one SaveChanges.
        // Sending happens in ProcessDueMessagesAsync.
        foreach (var (user, phone) in audience)
            Queue(user.Id, phone, Render(template.Body, user), OutboundMessagePurpose.Campaign, campaign.Id);

        await _db.SaveChangesAsync(cancellationToken);
        return ToDto(campaign, []);
    }

    public async Task<IReadOnlyList<WhatsAppCampaignDto>> GetCampaignsAsync(CancellationToken cancellationToken = default)
    {
        var campaigns = await _db.WhatsAppCampaigns.AsNoTracking().OrderByDescending(c => c.CreatedAt).ToListAsync(cancellationToken);
        // All campaign message statuses are loaded once and grouped in memory, instead of one
        // query per campaign.
        var statuses = await _db.WhatsAppOutboundMessages.AsNoTracking()
            .Where(m => m.CampaignId != null)
            .Select(m => new { m.CampaignId, m.Status })
            .ToListAsync(cancellationToken);
        return campaigns.Select(c => ToDto(c, statuses.Where(s => s.CampaignId == c.Id).Select(s => s.Status).ToList())).ToList();
    }

    public async Task<IReadOnlyList<WhatsAppOutboundMessageDto>> GetCampaignMessagesAsync(Guid campaignId, CancellationToken cancellationToken = default)
        => (await _db.WhatsAppOutboundMessages.AsNoTracking()
            .Where(m => m.CampaignId == campaignId)
            .OrderBy(m => m.CreatedAt)
            .ToListAsync(cancellationToken)).Select(ToDto).ToList();

    /// <summary>
    /// Only Running to Paused is allowed. Returns false when the campaign is missing or in any
    /// other state.
    /// </summary>
    public Task<bool> PauseCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default)
        => SetCampaignStatusAsync(campaignId, WhatsAppCampaignStatus.Paused, cancellationToken, WhatsAppCampaignStatus.Running);

    /// <summary>
    /// Only Paused to Running is allowed.
    /// </summary>
    public Task<bool> ResumeCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default)
        => SetCampaignStatusAsync(campaignId, WhatsAppCampaignStatus.Running, cancellationToken, WhatsAppCampaignStatus.Paused);

    public async Task<bool> CancelCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default)
    {
        // Cancel works from Running or Paused; Completed and Cancelled campaigns return false.
        if (!await SetCampaignStatusAsync(campaignId, WhatsAppCampaignStatus.Cancelled, cancellationToken,
                WhatsAppCampaignStatus.Running, WhatsAppCampaignStatus.Paused))
            return false;

        // Runs directly in the database after the status is saved. Only Pending messages become
        // Skipped; sent and failed ones keep their status.
        await _db.WhatsAppOutboundMessages
            .Where(m => m.CampaignId == campaignId && m.Status == WhatsAppMessageStatus.Pending)
            .ExecuteUpdateAsync(s => s.SetProperty(m => m.Status, WhatsAppMessageStatus.Skipped), cancellationToken);
        return true;
    }

    private async Task<bool> SetCampaignStatusAsync(Guid campaignId, WhatsAppCampaignStatus status, CancellationToken cancellationToken, params WhatsAppCampaignStatus[] from)
    {
        var campaign = await _db.WhatsAppCampaigns.FirstOrDefaultAsync(c => c.Id == campaignId, cancellationToken);
        if (campaign is null || !from.Contains(campaign.Status))
            return false;

        campaign.Status = status;
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>The users the request targets, with their normalized phone; users without a usable phone are left out.</summary>
    private async Task<List<(ApplicationUser User, string Phone)>> SelectAudienceAsync(PreviewWhatsAppAudienceRequest request, CancellationToken cancellationToken)
    {
        var role = request.Role?.ToString();
        var userIds = request.UserIds ?? [];
        // Users without a phone are filtered in the query. After loading, those whose number
        // NormalizePhone rejects (returns null) are dropped too.
        var users = _userManager.Users.Where(u => u.PhoneNumber != null && u.PhoneNumber != "");
        // Any other audience type selects every user with a phone. SelectedUsers with no ids
        // selects nobody.
        users = request.AudienceType switch
        {
            WhatsAppAudienceType.ByRole => users.Where(u => u.Role == role),
            WhatsAppAudienceType.ActiveOnly => users.Where(u => u.IsActive && !u.PendingApproval),
            WhatsAppAudienceType.SelectedUsers => users.Where(u => userIds.Contains(u.Id)),
            _ => users
        };

        return (await users.ToListAsync(cancellationToken))
            .Select(u => (User: u, Phone: PasswordResetService.NormalizePhone(u.PhoneNumber)))
            .Where(x => x.Phone != null)
            .Select(x => (x.User, x.Phone!))
            .ToList();
    }

    // ---- Message history

    public async Task<PagedResult<OutboundMessageLogDto>> GetMessageHistoryAsync(
        int page = 1, int pageSize = 50,
        OutboundMessageChannel? channel = null, OutboundMessagePurpose? purpose = null,
        CancellationToken cancellationToken = default)
    {
        var query = _db.OutboundMessageLogs.AsNoTracking();
        if (channel.HasValue)
            query = query.Where(l => l.Channel == channel.Value);
        if (purpose.HasValue)
            query = query.Where(l => l.Purpose == purpose.Value);

        // The total is counted before paging. Pages start at 1: page 3 with size 50 skips 100
        // rows.
        var total = await query.CountAsync(cancellationToken);
        var items = await query.OrderByDescending(l => l.CreatedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(l => new OutboundMessageLogDto
            {
                Id = l.Id,
                Channel = l.Channel,
                Purpose = l.Purpose,
                Recipient = l.Recipient,
                RecipientName = l.RecipientName,
                UserId = l.UserId,
                Subject = l.Subject,
                Body = l.Body,
                Status = l.Status,
                LastError = l.LastError,
                SentAt = l.SentAt,
                CreatedAt = l.CreatedAt
            })
            .ToListAsync(cancellationToken);
        return new PagedResult<OutboundMessageLogDto>(items, total, page, pageSize);
    }

    // ---- Transactional / event messages

    public async Task QueueWelcomeMessageAsync(string userId, CancellationToken cancellationToken = default)
    {
        var user = await _userManager.FindByIdAsync(userId);
        var phone = PasswordResetService.NormalizePhone(user?.PhoneNumber);
        // Returns quietly when the user is missing or has no usable phone.
        if (user is null || phone is null)
            return;

        // The newest Welcome template is used, falling back to the built-in text.
        var body = await TemplateBodyAsync(WhatsAppTemplateCategory.Welcome, "Welcome to DorlaLio, {name}! Your account is now active.", cancellationToken);
        Queue(user.Id, phone, Render(body, user), OutboundMessagePurpose.Welcome);
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task QueueAdminNewRegistrationAlertAsync(string registeredUserId, CancellationToken cancellationToken = default)
    {
        var user = await _userManager.FindByIdAsync(registeredUserId);
        if (user is null)
            return;

        // In the interpolated string, {{name}} becomes the literal {name}, which Render fills with
        // the new user's name. The body is rendered once and sent to every active admin who has a
        // usable phone.
        var body = Render(await TemplateBodyAsync(WhatsAppTemplateCategory.AdminNewRegistration,
            $"New DorlaLio registration awaiting approval: {{name}} ({user.Email}).", cancellationToken), user);
        var adminRole = UserRole.Admin.ToString();
        foreach (var admin in await _userManager.Users.Where(u => u.Role == adminRole && u.IsActive).ToListAsync(cancellationToken))
        {
            var phone = PasswordResetService.NormalizePhone(admin.PhoneNumber);
            if (phone is not null)
                Queue(admin.Id, phone, body, OutboundMessagePurpose.AdminNewRegistration);
        }

        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<ApiResponse<bool>> SendLoginCredentialsAsync(string userId, CancellationToken cancellationToken = default)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
            return ApiResponse<bool>.Fail("User not found.");

        var whatsApp = await _db.WhatsAppSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        var phone = PasswordResetService.NormalizePhone(user.PhoneNumber);
        // WhatsApp needs a usable phone and configured settings. Email needs an address and any
        // enabled email settings row.
        var byWhatsApp = phone is not null && IsConfigured(whatsApp);
        var byEmail = !string.IsNullOrWhiteSpace(user.Email) && await _db.EmailSettings.AnyAsync(e => e.IsEnabled, cancellationToken);
        if (!byWhatsApp && !byEmail)
            return ApiResponse<bool>.Fail("Neither WhatsApp nor email is available for this user.");

        // No password is stored in plain text, so a new temporary one is set and sent.
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
        // Kept so the old password can be restored when neither channel delivers.
        var previousHash = user.PasswordHash;
        var reset = await _userManager.ResetPasswordAsync(user, await _userManager.GeneratePasswordResetTokenAsync(user), password);
        if (!reset.Succeeded)
            return ApiResponse<bool>.Fail("Could not set a temporary password.", reset.Errors.Select(e => e.Description));

        var text = $"Your DorlaLio login\nUsername: {user.Email}\nPassword: {password}\nPlease change the password after signing in.";
        var sent = false;
        if (byWhatsApp)
        {
            // Sent directly rather than queued, so the outcome is known before deciding whether to
            // keep the new password.
            var send = await _smm.SendTextAsync(whatsApp!.ApiBaseUrl, whatsApp.InstanceId!, whatsApp.AccessToken!, phone!, text, cancellationToken);
            // The log stores a fixed label instead of the message text, so the temporary password
            // is not written to the history.
            Log(OutboundMessageChannel.WhatsApp, OutboundMessagePurpose.Notification, phone!, user.Id, user.FullName, null, "Login credentials",
                send.Success ? WhatsAppMessageStatus.Sent : WhatsAppMessageStatus.Failed, send.Error);
            sent = send.Success;
        }

        if (byEmail)
        {
            try
            {
                await _emailSender.SendAsync(user.Email!, "Your DorlaLio login", text, cancellationToken);
                Log(OutboundMessageChannel.Email, OutboundMessagePurpose.Notification, user.Email!, user.Id, user.FullName, "Your DorlaLio login", "Login credentials", WhatsAppMessageStatus.Sent, null);
                // Success on either channel counts as sent.
                sent = true;
            }
            catch (Exception ex)
            {
                // Email failures are caught and logged; WhatsApp failures arrive as a result value
                // instead.
                Log(OutboundMessageChannel.Email, OutboundMessagePurpose.Notification, user.Email!, user.Id, user.FullName, "Your DorlaLio login", "Login credentials", WhatsAppMessageStatus.Failed, ex.Message);
            }
        }

        if (!sent)
            user.PasswordHash = previousHash; // nothing reached the user, so the old password stays
        // Saves the log rows, and also the restored hash when nothing was sent.
        await _db.SaveChangesAsync(cancellationToken);
        return sent ? ApiResponse<bool>.Ok(true, "Login credentials sent.") : ApiResponse<bool>.Fail("Login credentials could not be sent.");
    }

    /// <summary>Sends the due pending messages one by one; they wait while WhatsApp is not configured or their campaign is not running.</summary>
    public async Task ProcessDueMessagesAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _db.WhatsAppSettings.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        // Without usable settings nothing is sent, and messages stay Pending until it is
        // configured.
        if (!IsConfigured(settings))
            return;

        // Fetches one message per pass, oldest scheduled first. Re-querying each time means a
        // pause or cancel made between sends takes effect. Campaign messages go out only while
        // their campaign is Running; others go out whenever they are due.
        while (await _db.WhatsAppOutboundMessages
            .Where(m => m.Status == WhatsAppMessageStatus.Pending && m.ScheduledSendAt <= DateTime.UtcNow
                && (m.CampaignId == null || _db.WhatsAppCampaigns.Any(c => c.Id == m.CampaignId && c.Status == WhatsAppCampaignStatus.Running)))
            .OrderBy(m => m.ScheduledSendAt)
            .FirstOrDefaultAsync(cancellationToken) is { } message)
        {
            var send = await _smm.SendTextAsync(settings!.ApiBaseUrl, settings.InstanceId!, settings.AccessToken!, message.PhoneNumber, message.MessageBody, cancellationToken);
            // A failed send becomes Failed and is not picked up again, since only Pending messages
            // are selected.
            message.Status = send.Success ? WhatsAppMessageStatus.Sent : WhatsAppMessageStatus.Failed;
            message.SentAt = send.Success ? DateTime.UtcNow : null;
            message.LastError = send.Error;
            // The name is only for the log and is empty when the user no longer exists.
            var name = await _db.Users.Where(u => u.Id == message.UserId).Select(u => u.FullName).FirstOrDefaultAsync(cancellationToken);
            Log(OutboundMessageChannel.WhatsApp, message.Purpose, message.PhoneNumber, message.UserId, name ?? string.Empty, null,
                message.MessageBody, message.Status, message.LastError, message.Id);
            // Saved per message, so progress already made stays stored if a later send throws.
            await _db.SaveChangesAsync(cancellationToken);
        }

        // Running campaigns with nothing left Pending become Completed, even when every message
        // failed. Paused campaigns are left alone.
        foreach (var campaign in await _db.WhatsAppCampaigns
            .Where(c => c.Status == WhatsAppCampaignStatus.Running
                && !_db.WhatsAppOutboundMessages.Any(m => m.CampaignId == c.Id && m.Status == WhatsAppMessageStatus.Pending))
            .ToListAsync(cancellationToken))
            campaign.Status = WhatsAppCampaignStatus.Completed;
        await _db.SaveChangesAsync(cancellationToken);
    }

    // ---- Helpers

    private static bool IsConfigured(WhatsAppSettings? settings)
        => settings is not null && settings.IsEnabled && !string.IsNullOrWhiteSpace(settings.InstanceId) && !string.IsNullOrWhiteSpace(settings.AccessToken);

    /// <summary>
    /// The newest template of the category wins.
    /// </summary>
    private async Task<string> TemplateBodyAsync(WhatsAppTemplateCategory category, string fallback, CancellationToken cancellationToken)
        => await _db.WhatsAppTemplates.Where(t => t.Category == category)
            .OrderByDescending(t => t.CreatedAt)
            .Select(t => t.Body)
            .FirstOrDefaultAsync(cancellationToken) ?? fallback;

    /// <summary>
    /// Only {name} is replaced. A null FullName removes the placeholder, because string.Replace
    /// with a null replacement deletes matches.
    /// </summary>
    private static string Render(string body, ApplicationUser user) => body.Replace("{name}", user.FullName);

    /// <summary>
    /// Only stages the message in the context; the caller must save.
    /// </summary>
    private void Queue(string userId, string phone, string body, OutboundMessagePurpose purpose, Guid? campaignId = null)
    {
        var now = DateTime.UtcNow;
        _db.WhatsAppOutboundMessages.Add(new WhatsAppOutboundMessage
        {
            Id = Guid.NewGuid(),
            CampaignId = campaignId,
            Purpose = purpose,
            UserId = userId,
            PhoneNumber = phone,
            MessageBody = body,
            Status = WhatsAppMessageStatus.Pending,
            ScheduledSendAt = now,
            CreatedAt = now
        });
    }

    /// <summary>
    /// Only stages the log row. SentAt is stamped only for Sent.
    /// </summary>
    private void Log(OutboundMessageChannel channel, OutboundMessagePurpose purpose, string recipient, string userId, string recipientName,
        string? subject, string body, WhatsAppMessageStatus status, string? error, Guid? whatsAppMessageId = null)
    {
        _db.OutboundMessageLogs.Add(new OutboundMessageLog
        {
            Id = Guid.NewGuid(),
            Channel = channel,
            Purpose = purpose,
            Recipient = recipient,
            RecipientName = recipientName,
            UserId = userId,
            Subject = subject,
            Body = body,
            Status = status,
            WhatsAppOutboundMessageId = whatsAppMessageId,
            LastError = error,
            SentAt = status == WhatsAppMessageStatus.Sent ? DateTime.UtcNow : null,
            CreatedAt = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Secrets longer than 8 characters show "****" plus their last 4, so a 12-character token
    /// shows 4 of its characters. Shorter secrets show only "****", and null or empty gives null.
    /// </summary>
    private static string? Mask(string? secret)
        => string.IsNullOrEmpty(secret) ? null : secret.Length > 8 ? "****" + secret[^4..] : "****";

    private static WhatsAppSettingsDto ToDto(WhatsAppSettings s) => new()
    {
        IsEnabled = s.IsEnabled,
        ApiBaseUrl = s.ApiBaseUrl,
        InstanceId = s.InstanceId,
        AccessTokenMasked = Mask(s.AccessToken)
    };

    private static EmailSettingsDto ToDto(EmailSettings s) => new()
    {
        IsEnabled = s.IsEnabled,
        SmtpHost = s.SmtpHost,
        SmtpPort = s.SmtpPort,
        SmtpUseSsl = s.SmtpUseSsl,
        SmtpUsername = s.SmtpUsername,
        SmtpPasswordMasked = Mask(s.SmtpPassword),
        FromEmail = s.FromEmail,
        FromName = s.FromName
    };

    private static WhatsAppTemplateDto ToDto(WhatsAppTemplate t) => new()
    {
        Id = t.Id,
        Name = t.Name,
        Body = t.Body,
        Category = t.Category,
        CreatedAt = t.CreatedAt
    };

    private static WhatsAppCampaignDto ToDto(WhatsAppCampaign c, List<WhatsAppMessageStatus> statuses) => new()
    {
        Id = c.Id,
        Name = c.Name,
        TemplateId = c.TemplateId,
        AudienceType = c.AudienceType,
        Role = c.Role,
        Status = c.Status,
        TotalRecipients = c.TotalRecipients,
        SentCount = statuses.Count(s => s == WhatsAppMessageStatus.Sent),
        FailedCount = statuses.Count(s => s == WhatsAppMessageStatus.Failed),
        CreatedAt = c.CreatedAt
    };

    private static WhatsAppOutboundMessageDto ToDto(WhatsAppOutboundMessage m) => new()
    {
        Id = m.Id,
        CampaignId = m.CampaignId,
        Purpose = m.Purpose,
        UserId = m.UserId,
        PhoneNumber = m.PhoneNumber,
        MessageBody = m.MessageBody,
        Status = m.Status,
        ScheduledSendAt = m.ScheduledSendAt,
        SentAt = m.SentAt,
        LastError = m.LastError,
        CreatedAt = m.CreatedAt
    };
}
