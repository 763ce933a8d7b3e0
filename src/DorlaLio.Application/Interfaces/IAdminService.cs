using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Admin;
using DorlaLio.Application.DTOs.Auth;
using DorlaLio.Application.DTOs.Media;

namespace DorlaLio.Application.Interfaces;

/// <summary>
/// Every member wraps its result in an ApiResponse, so callers must check that wrapper before using
/// the payload.
/// </summary>
public interface IAdminService
{
    Task<ApiResponse<DashboardStatsDto>>              GetDashboardStatsAsync();
    Task<ApiResponse<IEnumerable<UserDto>>>           GetAllUsersAsync();
    Task<ApiResponse<IEnumerable<AdminUserOverviewDto>>> GetUserOverviewsAsync();
    Task<ApiResponse<AdminUserOverviewDto>>           CreateAdminUserAsync(CreateAdminUserRequest request);
    /// <summary>
    /// The target userId and the actingUserId are passed separately, so the implementation can tell
    /// the account being changed from the caller changing it.
    /// </summary>
    Task<ApiResponse<AdminUserOverviewDto>>           UpdateAdminUserAsync(
        string userId,
        UpdateAdminUserRequest request,
        string actingUserId);
    Task<ApiResponse<AdminUserOverviewDto>>           AssignUserStaffScopeAsync(
        string userId,
        AssignUserStaffScopeRequest request,
        string actingUserId);
    /// <summary>
    /// Returns the refreshed overview rather than a bool, so the caller can update its row from the
    /// response alone.
    /// </summary>
    Task<ApiResponse<AdminUserOverviewDto>>           SetUserActiveAsync(
        string userId, bool isActive, string actingUserId);
    Task<ApiResponse<bool>>                           SetUserPasswordAsync(
        string userId, AdminSetUserPasswordRequest request);
    /// <summary>
    /// Sends the user their username (email) and password via WhatsApp. If the user
    /// has never had a password set, a temporary one is generated. Falls back to
    /// generating a temp password if no stored one exists.
    /// </summary>
    Task<ApiResponse<bool>>                           SendLoginCredentialsWhatsAppAsync(string userId);
    Task<ApiResponse<MediaAssetDto>>                  UploadMediaAsync(CreateMediaAssetRequest request, string userId);
    /// <summary>
    /// All filters are optional, and deletedOnly defaults to false, so callers must opt in to list
    /// only deleted media.
    /// </summary>
    Task<ApiResponse<PagedResult<MediaAssetDto>>>     GetAllMediaAsync(int page, int pageSize, string? search = null, DateTime? fromDate = null, DateTime? toDate = null, bool deletedOnly = false);
    /// <summary>
    /// Deletion is paired with RestoreMediaAsync, so a deleted asset can be brought back by id.
    /// Only the delete records the acting user.
    /// </summary>
    Task<ApiResponse<bool>>                           DeleteMediaAsync(Guid id, string actingUserId);
    Task<ApiResponse<MediaAssetDto>>                  RestoreMediaAsync(Guid id);

    // ── Court staff management ─────────────────────────────────────────────────
    Task<ApiResponse<CourtStaffUserDto>>               CreateCourtStaffAsync(CreateCourtStaffRequest request);
    Task<ApiResponse<IEnumerable<CourtStaffUserDto>>>  GetCourtStaffUsersAsync();
    /// <summary>
    /// Unlike the admin-user updates, this takes no acting user id, so the caller is not passed
    /// through to the implementation.
    /// </summary>
    Task<ApiResponse<CourtStaffUserDto>>               UpdateCourtStaffCourtsAsync(
        string userId, UpdateCourtStaffCourtsRequest request);
    Task<ApiResponse<bool>>                            DeleteCourtStaffAsync(string userId);

    // ── Tournament organizer user management ──────────────────────────────────
    Task<ApiResponse<TournamentOrganizerUserDto>>               CreateTournamentOrganizerAsync(CreateTournamentOrganizerRequest request);
    Task<ApiResponse<IEnumerable<TournamentOrganizerUserDto>>>  GetTournamentOrganizersAsync();
    Task<ApiResponse<TournamentOrganizerUserDto>>               UpdateTournamentOrganizerAsync(
        string userId, UpdateTournamentOrganizerRequest request);
    Task<ApiResponse<bool>>                                     DeleteTournamentOrganizerAsync(string userId);

    /// <summary>
    /// DeletePlayerAsync, DeletePendingUserAsync and DeleteUserAsync are separate entry points.
    /// Only DeleteUserAsync takes an acting user, whose per-role limits its summary describes.
    /// </summary>
    Task<ApiResponse<bool>>                                     DeletePlayerAsync(string userId);
    /// <summary>
    /// Deletes a self-registered account that still has the "Pending" role —
    /// i.e. they signed up but have never been issued a real role, never
    /// booked, never played. Hard-deletes the user along with any owned
    /// player profile, refresh tokens, password-reset tokens, and pushes.
    /// Returns 400 if the user does have a role assigned.
    /// </summary>
    Task<ApiResponse<bool>>                                     DeletePendingUserAsync(string userId);
    /// <summary>
    /// Hard-deletes any user account.
    /// Admins may delete any non-admin user.
    /// TournamentOrganizer and CourtStaff may only delete users they exclusively manage
    /// (i.e. created via the matching endpoint — OrganizerProfile or CourtStaffProfile).
    /// </summary>
    Task<ApiResponse<bool>>                                     DeleteUserAsync(
        string userId, string actingUserId);

    /// <summary>
    /// Merges <paramref name="request.SourceUserId"/> into
    /// <paramref name="request.TargetUserId"/>: repoints every owned record
    /// (bookings, player profiles, predictions, organizer/staff profiles,
    /// media, contacts, login history, push subs, etc.) to the target and
    /// hard-deletes the source account. Both must share the same email and
    /// neither may be an Admin.
    /// </summary>
    Task<ApiResponse<AdminUserOverviewDto>>                     MergeUsersAsync(
        MergeUsersRequest request, string actingUserId);
}
