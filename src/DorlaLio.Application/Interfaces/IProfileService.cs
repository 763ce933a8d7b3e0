/*
 * Exposes one call that builds a profile summary for a given user id, wrapped in ApiResponse.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Profile;

namespace DorlaLio.Application.Interfaces;

public interface IProfileService
{
    Task<ApiResponse<UserProfileSummaryDto>> GetSummaryAsync(string userId);
}
