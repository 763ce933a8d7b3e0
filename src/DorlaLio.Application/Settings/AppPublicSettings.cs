/*
 * Holds one optional public web URL, null by default.
 */
namespace DorlaLio.Application.Settings;

public class AppPublicSettings
{
    public string? PublicWebUrl { get; set; }
}
