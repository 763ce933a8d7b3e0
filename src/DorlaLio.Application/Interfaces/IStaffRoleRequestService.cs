/*
 * Covers the staff role request flow: a user creates and lists their own requests, while the admin
 * side lists them with an optional status and approves or rejects one by id.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.StaffRoleRequests;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.Interfaces;

public interface IStaffRoleRequestService
{
    Task<ApiResponse<StaffRoleRequestDto>> CreateAsync(string userId, CreateStaffRoleRequestDto request);
    Task<ApiResponse<IEnumerable<StaffRoleRequestDto>>> GetMineAsync(string userId);
    Task<ApiResponse<IEnumerable<StaffRoleRequestDto>>> GetAdminListAsync(StaffRoleRequestStatus? status = null);
    Task<ApiResponse<StaffRoleRequestDto>> ApproveAsync(Guid id, string adminUserId);
    Task<ApiResponse<StaffRoleRequestDto>> RejectAsync(Guid id, string adminUserId);
}
