/*
 * Declares reading and updating platform display settings, and listing and reordering the items of
 * a named section; every call takes an optional cancellation token.
 */
using DorlaLio.Application.DTOs;

namespace DorlaLio.Application.Interfaces;

public interface IContentDisplayService
{
    Task<PlatformDisplaySettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default);

    Task<PlatformDisplaySettingsDto> UpdateSettingsAsync(
        UpdatePlatformDisplaySettingsRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The section is passed as a free-form string.
    /// </summary>
    Task<IReadOnlyList<DisplayReorderItemDto>> GetReorderItemsAsync(
        string section,
        CancellationToken cancellationToken = default);

    Task ReorderAsync(DisplayReorderRequest request, CancellationToken cancellationToken = default);
}
