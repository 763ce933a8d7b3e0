/*
 * Exposes admin-only HTTP endpoints under api/admin/marketing that pass each request to one
 * injected IWhatsAppMarketingService and wrap its result in a 200 response. They cover WhatsApp
 * and email settings, linking a WhatsApp session by QR code, message templates, campaign audience
 * preview, launch and lifecycle, and paged message history. The controller keeps no state beyond
 * the service reference. The start-link, QR refresh, template delete and campaign launch actions
 * turn an InvalidOperationException from the service into a 400 carrying its message, while other
 * exceptions propagate unchanged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorlaLio.Application.DTOs.Marketing;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Enums;

namespace DorlaLio.API.Controllers;

/// <summary>
/// ApiController makes invalid [FromBody] models return 400 before an action runs. The Admin role
/// check rejects callers without that role before any action runs.
/// </summary>
[ApiController]
[Route("api/admin/marketing")]
[Authorize(Roles = "Admin")]
public class MarketingController : ControllerBase
{
    /// <summary>
    /// The only dependency; no action holds data of its own between requests.
    /// </summary>
    private readonly IWhatsAppMarketingService _marketing;

    public MarketingController(IWhatsAppMarketingService marketing)
    {
        _marketing = marketing;
    }

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings()
    {
        var result = await _marketing.GetSettingsAsync();
        return Ok(result);
    }

    [HttpPut("settings")]
    public async Task<IActionResult> UpdateSettings([FromBody] UpdateWhatsAppSettingsRequest request)
    {
        var result = await _marketing.UpdateSettingsAsync(request);
        return Ok(result);
    }

    [HttpGet("email-settings")]
    public async Task<IActionResult> GetEmailSettings()
    {
        var result = await _marketing.GetEmailSettingsAsync();
        return Ok(result);
    }

    [HttpPut("email-settings")]
    public async Task<IActionResult> UpdateEmailSettings([FromBody] UpdateEmailSettingsRequest request)
    {
        var result = await _marketing.UpdateEmailSettingsAsync(request);
        return Ok(result);
    }

    [HttpPost("whatsapp/start-link")]
    public async Task<IActionResult> StartLink()
    {
        try
        {
            // The service's QR payload is returned as-is for the client to display.
            var qr = await _marketing.StartWhatsAppLinkAsync();
            return Ok(qr);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("whatsapp/qr")]
    public async Task<IActionResult> RefreshQr()
    {
        try
        {
            // Shares the start-link error mapping, so a refresh the service refuses becomes a 400
            // rather than a 500.
            var qr = await _marketing.RefreshWhatsAppQrAsync();
            return Ok(qr);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("whatsapp/link-state")]
    public async Task<IActionResult> LinkState()
    {
        var state = await _marketing.GetWhatsAppLinkStateAsync();
        // Wrapping the value in an anonymous object makes the JSON body {"state": ...} instead of
        // a bare value.
        return Ok(new { state });
    }

    [HttpGet("templates")]
    public async Task<IActionResult> GetTemplates()
    {
        var templates = await _marketing.GetTemplatesAsync();
        return Ok(templates);
    }

    [HttpPost("templates")]
    public async Task<IActionResult> CreateTemplate([FromBody] UpsertWhatsAppTemplateRequest request)
    {
        var result = await _marketing.CreateTemplateAsync(request);
        return Ok(result);
    }

    /// <summary>
    /// The guid constraint means a non-GUID id matches no route, giving 404 before the action runs.
    /// </summary>
    [HttpPut("templates/{id:guid}")]
    public async Task<IActionResult> UpdateTemplate(Guid id, [FromBody] UpsertWhatsAppTemplateRequest request)
    {
        var result = await _marketing.UpdateTemplateAsync(id, request);
        return Ok(result);
    }

    [HttpDelete("templates/{id:guid}")]
    public async Task<IActionResult> DeleteTemplate(Guid id)
    {
        try
        {
            await _marketing.DeleteTemplateAsync(id);
            // Success is reported only when the service call completes; a refusal signalled by
            // InvalidOperationException becomes the 400 below.
            return Ok(new { success = true });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("campaigns/preview")]
    public async Task<IActionResult> PreviewAudience([FromBody] PreviewWhatsAppAudienceRequest request)
    {
        // Only the audience size is returned, as {"count": n}.
        var count = await _marketing.PreviewAudienceAsync(request);
        return Ok(new { count });
    }

    [HttpPost("campaigns/launch")]
    public async Task<IActionResult> LaunchCampaign([FromBody] LaunchWhatsAppCampaignRequest request)
    {
        try
        {
            var result = await _marketing.LaunchCampaignAsync(request);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("campaigns")]
    public async Task<IActionResult> GetCampaigns()
    {
        var campaigns = await _marketing.GetCampaignsAsync();
        return Ok(campaigns);
    }

    [HttpGet("campaigns/{id:guid}/messages")]
    public async Task<IActionResult> GetCampaignMessages(Guid id)
    {
        var messages = await _marketing.GetCampaignMessagesAsync(id);
        return Ok(messages);
    }

    /// <summary>
    /// Defaults are page 1 and 50 per page. The values reach the service unchecked, so range
    /// handling for zero or negative numbers lies there. A null channel or purpose is passed
    /// through as null.
    /// </summary>
    [HttpGet("message-history")]
    public async Task<IActionResult> GetMessageHistory(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromQuery] OutboundMessageChannel? channel = null,
        [FromQuery] OutboundMessagePurpose? purpose = null)
    {
        var result = await _marketing.GetMessageHistoryAsync(page, pageSize, channel, purpose);
        return Ok(result);
    }

    [HttpPost("campaigns/{id:guid}/pause")]
    public async Task<IActionResult> PauseCampaign(Guid id)
    {
        var result = await _marketing.PauseCampaignAsync(id);
        // The service's boolean goes into the body, so a false result still arrives with HTTP 200
        // and callers must read the success flag.
        return Ok(new { success = result });
    }

    [HttpPost("campaigns/{id:guid}/resume")]
    public async Task<IActionResult> ResumeCampaign(Guid id)
    {
        var result = await _marketing.ResumeCampaignAsync(id);
        // Same contract as pause: HTTP 200 with success true or false.
        return Ok(new { success = result });
    }

    [HttpPost("campaigns/{id:guid}/cancel")]
    public async Task<IActionResult> CancelCampaign(Guid id)
    {
        var result = await _marketing.CancelCampaignAsync(id);
        // Same contract as pause and resume.
        return Ok(new { success = result });
    }
}
