/*
 * Calls an HTTP messaging API to send text messages and manage a WhatsApp-linked instance, with
 * the base URL, instance id and access token passed on every call. Each response is read as a JSON
 * object whose "status" must equal "success", ignoring case. SendTextAsync turns failures inside
 * its request into a result object. CreateInstanceAsync and GetQrCodeAsync let parse errors
 * surface, and CreateInstanceAsync also throws on a non-success status. GetLinkStateAsync builds
 * on GetQrCodeAsync and falls back to a reconnect request.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DorlaLio.Application.DTOs.Marketing;
using DorlaLio.Application.Interfaces;

namespace DorlaLio.Infrastructure.Integrations;

public class SmmControlClient : ISmmControlClient
{
    private readonly HttpClient _http;

    public SmmControlClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<SmmControlSendResult> SendTextAsync(
        string apiBaseUrl,
        string instanceId,
        string accessToken,
        string phoneNumber,
        string message,
        CancellationToken cancellationToken = default)
    {
        // TrimEnd keeps a base URL that ends in a slash from producing a double slash.
        var url = $"{apiBaseUrl.TrimEnd('/')}/send";
        var payload = new
        {
            number = phoneNumber,
            type = "text",
            message,
            instance_id = instanceId,
            access_token = accessToken,
        };

        try
        {
            using var response = await _http.PostAsJsonAsync(url, payload, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return new SmmControlSendResult
                {
                    Success = false,
                    Error = body,
                    RawResponse = body,
                };
            }

            // An empty body is parsed as an empty object, so it yields no status and a failed
            // result whose Error is the empty body. A non-JSON body throws and is caught below.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var status = doc.RootElement.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null;
            var providerMessage = doc.RootElement.TryGetProperty("message", out var messageEl) ? messageEl.GetString() : null;

            var success = string.Equals(status, "success", StringComparison.OrdinalIgnoreCase);
            return new SmmControlSendResult
            {
                Success = success,
                Error = success ? null : providerMessage ?? body,
                RawResponse = body,
            };
        }
        catch (Exception ex)
        {
            // Any exception from the request or parsing, including a cancellation, becomes a
            // failed result with no RawResponse, so callers get a result instead of an exception
            // for those failures.
            return new SmmControlSendResult
            {
                Success = false,
                Error = ex.Message,
            };
        }
    }

    public async Task<string> CreateInstanceAsync(
        string apiBaseUrl,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        // The HTTP status code is not checked, so success is judged only from the body. A non-JSON
        // body makes JsonDocument.Parse throw.
        var url = $"{apiBaseUrl.TrimEnd('/')}/create_instance?access_token={Uri.EscapeDataString(accessToken)}";
        using var response = await _http.GetAsync(url, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        using var doc = JsonDocument.Parse(body);
        var status = doc.RootElement.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null;
        if (!string.Equals(status, "success", StringComparison.OrdinalIgnoreCase))
        {
            var message = doc.RootElement.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : "Failed to create instance.";
            throw new InvalidOperationException(message);
        }

        // A success status without a non-blank instance_id is still treated as a failure.
        var instanceId = doc.RootElement.TryGetProperty("instance_id", out var idEl) ? idEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(instanceId))
        {
            throw new InvalidOperationException("SMM Control did not return instance id.");
        }

        return instanceId;
    }

    public async Task<WhatsAppQrCodeDto> GetQrCodeAsync(
        string apiBaseUrl,
        string instanceId,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        var url = $"{apiBaseUrl.TrimEnd('/')}/get_qrcode?instance_id={Uri.EscapeDataString(instanceId)}&access_token={Uri.EscapeDataString(accessToken)}";
        using var response = await _http.GetAsync(url, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        using var doc = JsonDocument.Parse(body);
        var status = doc.RootElement.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null;
        var message = doc.RootElement.TryGetProperty("message", out var msgEl) ? msgEl.GetString() : null;
        var qr = doc.RootElement.TryGetProperty("base64", out var qrEl) ? qrEl.GetString() : null;

        // Returns "waiting" only when a QR image is present. A success status without one falls
        // through to the message check, so a message reading "already logged in" yields
        // "connected".
        if (string.Equals(status, "success", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(qr))
        {
            return new WhatsAppQrCodeDto { State = "waiting", QrCodeBase64 = qr, Message = message };
        }

        if (LooksConnected(message))
        {
            return new WhatsAppQrCodeDto { State = "connected", Message = message };
        }

        return new WhatsAppQrCodeDto { State = "error", Message = message ?? "Unable to load QR code." };
    }

    public async Task<string> GetLinkStateAsync(
        string apiBaseUrl,
        string instanceId,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        // "waiting" means a QR code is available to scan, so only the error state triggers a
        // reconnect request, and a successful reconnect is reported as connected.
        var qr = await GetQrCodeAsync(apiBaseUrl, instanceId, accessToken, cancellationToken);
        if (qr.State is "connected" or "waiting")
        {
            return qr.State;
        }

        var reconnectUrl = $"{apiBaseUrl.TrimEnd('/')}/reconnect?instance_id={Uri.EscapeDataString(instanceId)}&access_token={Uri.EscapeDataString(accessToken)}";
        using var response = await _http.GetAsync(reconnectUrl, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var doc = JsonDocument.Parse(body);
        var status = doc.RootElement.TryGetProperty("status", out var statusEl) ? statusEl.GetString() : null;
        return string.Equals(status, "success", StringComparison.OrdinalIgnoreCase) ? "connected" : "error";
    }

    private static bool LooksConnected(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        // Negative phrases are checked first because "disconnected" and "not connected" contain
        // "connected", and "غير متصل" contains "متصل". For example, "Instance disconnected"
        // returns false, while "Already logged in" returns true.
        var normalized = message.ToLowerInvariant();
        if (normalized.Contains("disconnected") || normalized.Contains("not connected") || normalized.Contains("غير متصل"))
        {
            return false;
        }

        return normalized.Contains("logged")
            || normalized.Contains("connected")
            || normalized.Contains("already")
            || normalized.Contains("متصل");
    }
}
