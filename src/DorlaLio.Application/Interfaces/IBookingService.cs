using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Bookings;

namespace DorlaLio.Application.Interfaces;

public interface IBookingService
{
    /// <summary>
    /// activeOnly defaults to true, so inactive courts are listed only when the caller passes
    /// false.
    /// </summary>
    Task<ApiResponse<PagedResult<CourtDto>>> GetCourtsAsync(int page, int pageSize, bool activeOnly = true, string? lang = null);
    Task<ApiResponse<CourtDto>> GetCourtByIdAsync(Guid id, string? lang = null);
    Task<ApiResponse<CourtDto>> CreateCourtAsync(CreateCourtRequest request);
    Task<ApiResponse<CourtDto>> UpdateCourtAsync(Guid id, UpdateCourtRequest request);
    Task<ApiResponse<bool>> DeleteCourtAsync(Guid id);

    Task<ApiResponse<BookingDto>> CreateBookingAsync(CreateBookingRequest request, string userId);
    /// <summary>
    /// The actor's id and role arrive as plain strings and are not looked up here. Callers must
    /// pass the authenticated identity, not request input.
    /// </summary>
    Task<ApiResponse<BookingDto>> CreateBookingForUserAsync(AdminCreateBookingRequest request, string actorUserId, string actorRole);
    /// <summary>
    /// The list of bookable users depends on the same actor id and role, so pass the same values as
    /// for CreateBookingForUserAsync.
    /// </summary>
    Task<ApiResponse<IEnumerable<BookableUserDto>>> GetBookableUsersAsync(string actorUserId, string actorRole);
    Task<ApiResponse<IEnumerable<BookingDto>>> GetUserBookingsAsync(string userId);
    /// <summary>
    /// userRole is supplied by the caller as a string, so the same rule applies: pass the
    /// authenticated role.
    /// </summary>
    Task<ApiResponse<BookingDto>> UpdateBookingStatusAsync(Guid id, UpdateBookingStatusRequest request, string userId, string userRole);

    /// <summary>Returns all bookings for a court on a given date. Admin → any court; staff → assigned courts only.</summary>
    Task<ApiResponse<CourtDayScheduleDto>> GetCourtDayScheduleAsync(Guid courtId, DateOnly date, string userId, string userRole);

    /// <summary>Returns the courts assigned to the calling staff member. Admin gets all courts.</summary>
    Task<ApiResponse<IEnumerable<CourtDto>>> GetStaffCourtsAsync(string userId);

    /// <summary>Hard-deletes a booking and everything that hangs off it (payments, stake lines,
    /// match-bookings). Admin only — used to clean up test/mocked bookings.</summary>
    Task<ApiResponse<bool>> DeleteBookingAsync(Guid id, string userRole);
}
