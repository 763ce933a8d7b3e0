/*
 * Returns staff dashboard summaries for one user id, in separate organizer and court-staff shapes.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Staff;

namespace DorlaLio.Application.Interfaces;

public interface IStaffPortalService
{
    Task<ApiResponse<OrganizerStaffSummaryDto>> GetOrganizerSummaryAsync(string userId);
    Task<ApiResponse<CourtStaffSummaryDto>> GetCourtStaffSummaryAsync(string userId);
}
