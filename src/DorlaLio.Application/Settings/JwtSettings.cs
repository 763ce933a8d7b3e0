/*
 * Issuer, audience and secret for JSON Web Tokens, each an empty string by default.
 */
namespace DorlaLio.Application.Settings;

public class JwtSettings
{
    public string Issuer { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    public string Secret { get; set; } = string.Empty;
}
