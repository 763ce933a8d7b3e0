using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Marketing;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.Interfaces;

/// <summary>
/// Application boundary for the marketing tool: WhatsApp account config, message
/// templates, audience/campaign sends and transactional message triggers.
/// </summary>
public interface IWhatsAppMarketingService
{
    // ---- Account settings -------------------------------------------------------------
    Task<WhatsAppSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// These settings calls return DTOs directly and take cancellation tokens, unlike the
    /// ApiResponse-wrapped services elsewhere.
    /// </summary>
    Task<WhatsAppSettingsDto> UpdateSettingsAsync(UpdateWhatsAppSettingsRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Email settings live on this WhatsApp service alongside the WhatsApp account config.
    /// </summary>
    Task<EmailSettingsDto> GetEmailSettingsAsync(CancellationToken cancellationToken = default);
    Task<EmailSettingsDto> UpdateEmailSettingsAsync(UpdateEmailSettingsRequest request, CancellationToken cancellationToken = default);

    // ---- QR-link account connection ---------------------------------------------------
    /// <summary>
    /// Spawns a new WhatsApp session on the SmmControl server and returns its QR bitmap.
    /// </summary>
    Task<WhatsAppQrCodeDto> StartWhatsAppLinkAsync(CancellationToken cancellationToken = default);

    /// <summary>Re-fetches the current QR bitmap for the stored instance (no new instance is spawned).</summary>
    Task<WhatsAppQrCodeDto> RefreshWhatsAppQrAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the link state of the stored instance.
    /// </summary>
    Task<string> GetWhatsAppLinkStateAsync(CancellationToken cancellationToken = default);

    // ---- Templates --------------------------------------------------------------------
    Task<IReadOnlyList<WhatsAppTemplateDto>> GetTemplatesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Create and update share one upsert request type. Templates are addressed by Guid.
    /// </summary>
    Task<WhatsAppTemplateDto> CreateTemplateAsync(UpsertWhatsAppTemplateRequest request, CancellationToken cancellationToken = default);
    Task<WhatsAppTemplateDto> UpdateTemplateAsync(Guid id, UpsertWhatsAppTemplateRequest request, CancellationToken cancellationToken = default);
    Task DeleteTemplateAsync(Guid id, CancellationToken cancellationToken = default);

    // ---- Campaigns --------------------------------------------------------------------
    Task<int> PreviewAudienceAsync(PreviewWhatsAppAudienceRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// PreviewAudienceAsync above returns only a recipient count, so an audience can be sized
    /// before a campaign is launched.
    /// </summary>
    Task<WhatsAppCampaignDto> LaunchCampaignAsync(LaunchWhatsAppCampaignRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WhatsAppCampaignDto>> GetCampaignsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WhatsAppOutboundMessageDto>> GetCampaignMessagesAsync(Guid campaignId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pause, resume and cancel report their outcome as a bool rather than a campaign DTO, keyed by
    /// campaign id.
    /// </summary>
    Task<bool> PauseCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default);
    Task<bool> ResumeCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default);
    Task<bool> CancelCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default);

    // ---- Message history (WhatsApp + email) --------------------------------------------
    Task<PagedResult<OutboundMessageLogDto>> GetMessageHistoryAsync(
        int page = 1, int pageSize = 50,
        OutboundMessageChannel? channel = null, OutboundMessagePurpose? purpose = null,
        CancellationToken cancellationToken = default);

    // ---- Transactional / event messages ------------------------------------------------
    /// <summary>Queues a welcome message for a newly registered user.</summary>
    Task QueueWelcomeMessageAsync(string userId, CancellationToken cancellationToken = default);
    /// <summary>Notifies admins about a new account registration.</summary>
    Task QueueAdminNewRegistrationAlertAsync(string registeredUserId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Manually (re)sends a user's login credentials message over WhatsApp and/or email.
    /// </summary>
    Task<ApiResponse<bool>> SendLoginCredentialsAsync(string userId, CancellationToken cancellationToken = default);
    /// <summary>Worker loop: processes queued message jobs that are due.</summary>
    Task ProcessDueMessagesAsync(CancellationToken cancellationToken = default);
}
