namespace DorlaLio.Application.DTOs.Marketing;

/// <summary>Outcome of one SMM Control <c>send</c> call.</summary>
public class SmmControlSendResult
{
    /// <summary>
    /// Success defaults to false. Error and RawResponse are nullable and may both be absent.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? RawResponse { get; set; }
}

/// <summary>QR code / link state of a WhatsApp instance: State is "waiting", "connected" or "error".</summary>
public class WhatsAppQrCodeDto
{
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// QrCodeBase64 and Message are nullable. State starts as an empty string until it is set.
    /// </summary>
    public string? QrCodeBase64 { get; set; }
    public string? Message { get; set; }
}
