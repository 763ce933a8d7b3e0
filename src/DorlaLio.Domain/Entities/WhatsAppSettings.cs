/*
 * WhatsApp API connection settings: on/off switch, base URL, instance id and access token.
 */
namespace DorlaLio.Domain.Entities;

public class WhatsAppSettings
{
    public int Id { get; set; }
    public bool IsEnabled { get; set; }
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string? InstanceId { get; set; }
    public string? AccessToken { get; set; }
}
