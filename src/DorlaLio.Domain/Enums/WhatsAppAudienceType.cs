namespace DorlaLio.Domain.Enums;

/// <summary>Who is targeted when a campaign executes.</summary>
public enum WhatsAppAudienceType
{
    /// <summary>
    /// Zero is the default, so an unset audience type reads as All.
    /// </summary>
    All = 0,
    ByRole = 1,
    ActiveOnly = 2,
    SelectedUsers = 3,
}
