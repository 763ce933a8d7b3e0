using DorlaLio.Application.DTOs.Marketing;

namespace DorlaLio.Application.Interfaces;

/// <summary>
/// Client for the external SmmControl REST API: creates instances (WhatsApp sessions),
/// links them by QR scan and sends text messages over them. All parameters are passed
/// per call — the credentials are never stored here.
/// </summary>
public interface ISmmControlClient
{
    /// <summary>
    /// Sends a plain text message from the given instance/session to a recipient.
    /// </summary>
    Task<SmmControlSendResult> SendTextAsync(string apiBaseUrl, string instanceId, string accessToken,
        string phoneNumber, string message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Spawns a new WhatsApp session on the external runner and returns its id.
    /// </summary>
    Task<string> CreateInstanceAsync(string apiBaseUrl, string accessToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches the current QR bitmap for an instance that is waiting to be linked.
    /// </summary>
    Task<WhatsAppQrCodeDto> GetQrCodeAsync(string apiBaseUrl, string instanceId, string accessToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches the current link state of an instance.
    /// </summary>
    Task<string> GetLinkStateAsync(string apiBaseUrl, string instanceId, string accessToken,
        CancellationToken cancellationToken = default);
}
