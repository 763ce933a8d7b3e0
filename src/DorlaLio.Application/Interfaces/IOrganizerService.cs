/*
 * Declares lookup, creation and update of an organizer profile; both writes also take a user id
 * string.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Organizers;

namespace DorlaLio.Application.Interfaces;

public interface IOrganizerService
{
    Task<ApiResponse<OrganizerProfileDto>> GetProfileByUserIdAsync(string userId);
    Task<ApiResponse<OrganizerProfileDto>> CreateProfileAsync(CreateOrganizerProfileRequest request, string userId);
    /// <summary>
    /// Update needs both the profile Guid and the user id.
    /// </summary>
    Task<ApiResponse<OrganizerProfileDto>> UpdateProfileAsync(Guid id, UpdateOrganizerProfileRequest request, string userId);
}
