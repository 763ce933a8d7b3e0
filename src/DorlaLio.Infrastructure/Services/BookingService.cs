/*
 * Manages tennis-style courts and their bookings through the shared EF Core context `_db`, and
 * hands court text to `_translator` when courts are created, updated or read in English. Court
 * reads page and sort by name. Court writes normalize hours, pricing bands and slot length through
 * `CourtPricing` before saving. Booking paths check roles and court access, then reject any time
 * range that overlaps a non-cancelled booking on the same court. The day schedule reuses the
 * court's business window to load that day's bookings and walks it in fixed-size slots. Each
 * public method saves its own changes with a single `SaveChangesAsync` call.
 */
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Bookings;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

public class BookingService : IBookingService
{
    /// <summary>
    /// Shared by every method. Entities loaded through it are the ones later saved, so translations
    /// and status changes made on them persist on the next save.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Fills translated court fields in place on a `Court` entity before it is saved.
    /// </summary>
    private readonly IContentTranslationService _translator;

    public BookingService(AppDbContext db, IContentTranslationService translator)
    {
        _db = db;
        _translator = translator;
    }

    public async Task<ApiResponse<PagedResult<CourtDto>>> GetCourtsAsync(
        int page,
        int pageSize,
        bool activeOnly = true,
        string? lang = null)
    {
        // Out-of-range paging is corrected, not rejected. For example, page 0 becomes 1 and
        // pageSize 500 becomes 100. Page 3 with size 20 then skips 40 rows.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        var query = _db.Courts.AsQueryable();
        if (activeOnly)
        {
            query = query.Where(c => c.IsActive);
        }

        // Counts the filtered rows before paging, so `TotalCount` covers all matching courts and
        // not just this page.
        var total = await query.CountAsync();
        var courts = await query
            .OrderBy(c => c.Name)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        // Only the courts on the current page are checked and translated, and they are saved
        // before mapping so `ToDto(lang)` sees the translated fields.
        if (LocalizationHelper.UseEnglish(lang))
        {
            await EnsureCourtTranslationsAsync(courts);
        }

        return ApiResponse<PagedResult<CourtDto>>.Ok(new PagedResult<CourtDto>
        {
            Items = courts.Select(c => c.ToDto(lang)),
            TotalCount = total,
            Page = page,
            PageSize = pageSize
        });
    }

    public async Task<ApiResponse<CourtDto>> GetCourtByIdAsync(Guid id, string? lang = null)
    {
        var court = await _db.Courts.FindAsync(id);
        if (court == null)
        {
            return ApiResponse<CourtDto>.Fail("Court not found.");
        }

        if (LocalizationHelper.UseEnglish(lang))
        {
            await EnsureCourtTranslationsAsync(new[] { court });
        }

        return ApiResponse<CourtDto>.Ok(court.ToDto(lang));
    }

    public async Task<ApiResponse<CourtDto>> CreateCourtAsync(CreateCourtRequest request)
    {
        // An image from the media files takes precedence over `request.ImageUrl`. Blank `Features`
        // are stored as null. Slot lengths under 15 fall back to 60, and no upper limit is applied
        // here.
        var court = new Court
        {
            Id = Guid.NewGuid(),
            Name = request.Name,
            Surface = request.Surface,
            Location = request.Location,
            HourlyRate = request.HourlyRate,
            IsActive = request.IsActive,
            ImageUrl = MediaFilesHelper.FirstImageUrl(request.MediaFiles) ?? request.ImageUrl,
            Features = string.IsNullOrWhiteSpace(request.Features) ? null : request.Features.Trim(),
            MediaFilesJson = MediaFilesHelper.Serialize(request.MediaFiles),
            OpenHour = CourtPricing.NormalizeOpen(request.OpenHour),
            CloseHour = CourtPricing.NormalizeClose(request.CloseHour),
            PriceBandsJson = CourtPricing.Serialize(request.PriceBands),
            SlotMinutes = request.SlotMinutes >= 15 ? request.SlotMinutes : 60
        };
        // Translation runs before `Add` so the translated fields go into the same insert.
        await _translator.TranslateCourtAsync(court);
        _db.Courts.Add(court);
        await _db.SaveChangesAsync();

        return ApiResponse<CourtDto>.Ok(court.ToDto(), "Court created.");
    }

    public async Task<ApiResponse<CourtDto>> UpdateCourtAsync(Guid id, UpdateCourtRequest request)
    {
        var court = await _db.Courts.FindAsync(id);
        if (court == null)
        {
            return ApiResponse<CourtDto>.Fail("Court not found.");
        }

        // Scalar fields are always overwritten. Media and image are handled below, so that a
        // request without them leaves the stored values alone.
        court.Name = request.Name;
        court.Surface = request.Surface;
        court.Location = request.Location;
        court.HourlyRate = request.HourlyRate;
        court.IsActive = request.IsActive;
        court.Features = string.IsNullOrWhiteSpace(request.Features) ? null : request.Features.Trim();
        // Non-null media replaces both the JSON and the derived image. Otherwise a non-null
        // ImageUrl replaces the image alone, and a blank one clears it to null. When both are
        // null, nothing about media or image changes.
        if (request.MediaFiles != null)
        {
            court.MediaFilesJson = MediaFilesHelper.Serialize(request.MediaFiles);
            court.ImageUrl = MediaFilesHelper.FirstImageUrl(request.MediaFiles) ?? request.ImageUrl;
        }
        else if (request.ImageUrl != null)
        {
            court.ImageUrl = string.IsNullOrWhiteSpace(request.ImageUrl) ? null : request.ImageUrl;
        }

        court.OpenHour = CourtPricing.NormalizeOpen(request.OpenHour);
        court.CloseHour = CourtPricing.NormalizeClose(request.CloseHour);
        court.PriceBandsJson = CourtPricing.Serialize(request.PriceBands);
        // Same fallback as on create: a value below 15 becomes 60. The schedule readers
        // additionally cap at 240.
        court.SlotMinutes = request.SlotMinutes >= 15 ? request.SlotMinutes : 60;
        await _translator.TranslateCourtAsync(court);
        await _db.SaveChangesAsync();

        return ApiResponse<CourtDto>.Ok(court.ToDto(), "Court updated.");
    }

    public async Task<ApiResponse<bool>> DeleteCourtAsync(Guid id)
    {
        var court = await _db.Courts.FindAsync(id);
        if (court == null)
        {
            return ApiResponse<bool>.Fail("Court not found.");
        }

        // Any booking blocks deletion, cancelled ones included, because the query has no status
        // filter.
        var hasBookings = await _db.Bookings.AnyAsync(b => b.CourtId == id);
        if (hasBookings)
        {
            return ApiResponse<bool>.Fail("Cannot delete court with existing bookings. Set it inactive instead.");
        }

        _db.Courts.Remove(court);
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true, "Court deleted.");
    }

    public async Task<ApiResponse<BookingDto>> CreateBookingAsync(CreateBookingRequest request, string userId)
    {
        // Equal start and end is also rejected, so every stored booking has a positive length.
        if (request.EndTime <= request.StartTime)
        {
            return ApiResponse<BookingDto>.Fail("End time must be after start time.");
        }

        var court = await _db.Courts.FindAsync(request.CourtId);
        if (court == null || !court.IsActive)
        {
            return ApiResponse<BookingDto>.Fail("Court not found or inactive.");
        }

        // Half-open overlap test: an existing booking clashes only if it starts before the new end
        // and ends after the new start. For example, 10:00–11:00 does not clash with 11:00–12:00,
        // but 10:30–11:30 does. Cancelled bookings never block.
        var overlaps = await _db.Bookings.AnyAsync(b =>
            b.CourtId == request.CourtId &&
            b.Status != BookingStatus.Cancelled &&
            b.StartTime < request.EndTime &&
            b.EndTime > request.StartTime);

        if (overlaps)
        {
            return ApiResponse<BookingDto>.Fail("Court is not available for the selected time.");
        }

        // Self-service bookings always start as Pending, and the price is computed from the
        // court's pricing for the requested range.
        var booking = new Booking
        {
            Id = Guid.NewGuid(),
            CourtId = request.CourtId,
            UserId = userId,
            StartTime = request.StartTime,
            EndTime = request.EndTime,
            Status = BookingStatus.Pending,
            TotalPrice = CourtPricing.PriceFor(court, request.StartTime, request.EndTime),
            CreatedAt = DateTime.UtcNow
        };

        _db.Bookings.Add(booking);
        await _db.SaveChangesAsync();

        // Attaches the court loaded above to the navigation property before mapping, so no further
        // query is needed for the DTO.
        booking.Court = court;
        return ApiResponse<BookingDto>.Ok(booking.ToDto(), "Booking created.");
    }

    public async Task<ApiResponse<BookingDto>> CreateBookingForUserAsync(
        AdminCreateBookingRequest request,
        string actorUserId,
        string actorRole)
    {
        // Staff-created bookings go through these checks in order: role, court access, target user
        // id, time range, target user state, court state, overlap. The first failing check's
        // message is returned.
        if (!CourtStaffAuthorization.IsAdmin(actorRole) && !CourtStaffAuthorization.IsCourtStaff(actorRole))
        {
            return ApiResponse<BookingDto>.Fail("Access denied.");
        }

        if (!await CourtStaffAuthorization.CanAccessCourtAsync(_db, request.CourtId, actorUserId, actorRole))
        {
            return ApiResponse<BookingDto>.Fail("Access denied for this court.");
        }

        if (string.IsNullOrWhiteSpace(request.UserId))
        {
            return ApiResponse<BookingDto>.Fail("User is required.");
        }

        if (request.EndTime <= request.StartTime)
        {
            return ApiResponse<BookingDto>.Fail("End time must be after start time.");
        }

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == request.UserId);
        if (user == null)
        {
            return ApiResponse<BookingDto>.Fail("User not found.");
        }

        // Users who are inactive or still pending approval cannot be booked for, matching the
        // filter used in `GetBookableUsersAsync`.
        if (user.PendingApproval || !user.IsActive)
        {
            return ApiResponse<BookingDto>.Fail("User is not active or still pending approval.");
        }

        var court = await _db.Courts.FindAsync(request.CourtId);
        if (court == null || !court.IsActive)
        {
            return ApiResponse<BookingDto>.Fail("Court not found or inactive.");
        }

        var overlaps = await _db.Bookings.AnyAsync(b =>
            b.CourtId == request.CourtId &&
            b.Status != BookingStatus.Cancelled &&
            b.StartTime < request.EndTime &&
            b.EndTime > request.StartTime);

        if (overlaps)
        {
            return ApiResponse<BookingDto>.Fail("Court is not available for the selected time.");
        }

        // Unlike the self-service path, staff can create the booking directly as Confirmed. The
        // user's name is passed to the DTO mapping at the return below.
        var booking = new Booking
        {
            Id = Guid.NewGuid(),
            CourtId = request.CourtId,
            UserId = request.UserId,
            StartTime = request.StartTime,
            EndTime = request.EndTime,
            Status = request.ConfirmImmediately ? BookingStatus.Confirmed : BookingStatus.Pending,
            TotalPrice = CourtPricing.PriceFor(court, request.StartTime, request.EndTime),
            CreatedAt = DateTime.UtcNow
        };

        _db.Bookings.Add(booking);
        await _db.SaveChangesAsync();

        booking.Court = court;
        return ApiResponse<BookingDto>.Ok(booking.ToDto(user.FullName), "Booking created.");
    }

    public async Task<ApiResponse<IEnumerable<BookableUserDto>>> GetBookableUsersAsync(
        string actorUserId,
        string actorRole)
    {
        // Only the role is checked here, so court staff see all active, approved users regardless
        // of which courts they are assigned to.
        if (!CourtStaffAuthorization.IsAdmin(actorRole) && !CourtStaffAuthorization.IsCourtStaff(actorRole))
        {
            return ApiResponse<IEnumerable<BookableUserDto>>.Fail("Access denied.");
        }

        var users = await _db.Users
            .Where(u => u.IsActive && !u.PendingApproval)
            .OrderBy(u => u.FullName)
            .Select(u => new BookableUserDto
            {
                Id = u.Id,
                FullName = u.FullName,
                Email = u.Email ?? string.Empty,
                PhoneNumber = u.PhoneNumber,
                Role = u.Role
            })
            .ToListAsync();

        return ApiResponse<IEnumerable<BookableUserDto>>.Ok(users);
    }

    public async Task<ApiResponse<IEnumerable<BookingDto>>> GetUserBookingsAsync(string userId)
    {
        // Loads the court with each booking and orders newest start first. Cancelled bookings are
        // included.
        var bookings = await _db.Bookings
            .Include(b => b.Court)
            .Where(b => b.UserId == userId)
            .OrderByDescending(b => b.StartTime)
            .ToListAsync();

        return ApiResponse<IEnumerable<BookingDto>>.Ok(bookings.Select(b => b.ToDto()));
    }

    public async Task<ApiResponse<BookingDto>> UpdateBookingStatusAsync(
        Guid id,
        UpdateBookingStatusRequest request,
        string userId,
        string userRole)
    {
        var booking = await _db.Bookings
            .Include(b => b.Court)
            .FirstOrDefaultAsync(b => b.Id == id);

        if (booking == null)
        {
            return ApiResponse<BookingDto>.Fail("Booking not found.");
        }

        // Admins manage any booking. Court staff manage only bookings on courts they can access,
        // and the access query runs only when the role check passed.
        var canManage = OrganizerAuthorization.IsAdmin(userRole)
                        || (CourtStaffAuthorization.IsCourtStaff(userRole)
                            && await CourtStaffAuthorization.CanAccessCourtAsync(_db, booking.CourtId, userId, userRole));
        if (!canManage)
        {
            // Callers who cannot manage the booking may only cancel their own booking, and may not
            // set any other status on it.
            if (booking.UserId != userId)
            {
                return ApiResponse<BookingDto>.Fail("Access denied.");
            }

            if (request.Status != BookingStatus.Cancelled)
            {
                return ApiResponse<BookingDto>.Fail("You can only cancel your own booking.");
            }
        }

        // Reopening a cancelled booking re-runs the overlap test. The booking itself is still
        // Cancelled at this point, so the status filter keeps it from matching itself. Other
        // transitions skip the check because the booking already held its slot.
        if (booking.Status == BookingStatus.Cancelled && request.Status != BookingStatus.Cancelled
            && await _db.Bookings.AnyAsync(b =>
                b.CourtId == booking.CourtId &&
                b.Status != BookingStatus.Cancelled &&
                b.StartTime < booking.EndTime &&
                b.EndTime > booking.StartTime))
        {
            return ApiResponse<BookingDto>.Fail("Court is not available for the selected time.");
        }

        booking.Status = request.Status;
        await _db.SaveChangesAsync();

        return ApiResponse<BookingDto>.Ok(booking.ToDto(), "Booking status updated.");
    }

    public async Task<ApiResponse<CourtDayScheduleDto>> GetCourtDayScheduleAsync(
        Guid courtId,
        DateOnly date,
        string userId,
        string userRole)
    {
        var court = await _db.Courts.FindAsync(courtId);
        if (court == null)
        {
            return ApiResponse<CourtDayScheduleDto>.Fail("Court not found.");
        }

        // Admins and court staff must have an id and access to this court. Other callers are not
        // blocked, but they get slots without booking details and an empty bookings list.
        var isPrivileged = CourtStaffAuthorization.IsAdmin(userRole)
                           || CourtStaffAuthorization.IsCourtStaff(userRole);
        if (isPrivileged)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return ApiResponse<CourtDayScheduleDto>.Fail("Access denied.");
            }

            if (!await CourtStaffAuthorization.CanAccessCourtAsync(_db, courtId, userId, userRole))
            {
                return ApiResponse<CourtDayScheduleDto>.Fail("Access denied.");
            }
        }

        var open = CourtPricing.NormalizeOpen(court.OpenHour);
        var close = CourtPricing.NormalizeClose(court.CloseHour);
        // The same window drives both the booking query and the slot walk in `BuildSlots`, so
        // every slot can see any booking that touches it, including ones running past either edge.
        var (dayStart, dayEnd) = CourtPricing.BusinessWindow(date, open, close);

        var bookings = await _db.Bookings
            .Include(b => b.Court)
            .Where(b => b.CourtId == courtId
                        && b.Status != BookingStatus.Cancelled
                        && b.StartTime < dayEnd
                        && b.EndTime > dayStart)
            .OrderBy(b => b.StartTime)
            .ToListAsync();

        // Names for all bookers are fetched in one query. Ids with no matching user yield null
        // names through `GetValueOrDefault`.
        var userIds = bookings.Select(b => b.UserId).Distinct().ToList();
        var userNames = await _db.Users
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName);

        var slots = BuildSlots(court, date, bookings, userNames, isPrivileged);
        var bookingDtos = isPrivileged
            ? bookings.Select(b => b.ToDto(userNames.GetValueOrDefault(b.UserId)))
            : Array.Empty<BookingDto>();

        return ApiResponse<CourtDayScheduleDto>.Ok(new CourtDayScheduleDto
        {
            CourtId = court.Id,
            CourtName = court.Name,
            Date = date,
            OpenHour = open,
            CloseHour = close,
            SlotMinutes = court.SlotMinutes is >= 15 and <= 240 ? court.SlotMinutes : 60,
            Slots = slots,
            Bookings = bookingDtos
        });
    }

    public async Task<ApiResponse<IEnumerable<CourtDto>>> GetStaffCourtsAsync(string userId)
    {
        // Assignment ids are loaded first so they can be used in the court query below.
        var courtIds = await _db.CourtStaffAssignments
            .Where(a => a.UserId == userId)
            .Select(a => a.CourtId)
            .ToListAsync();
        // Admin status here is read from the stored role string on the user record, not from a
        // role passed in by the caller.
        var isAdmin = await _db.Users.AnyAsync(u => u.Id == userId && u.Role == UserRole.Admin.ToString());

        // Admins get all active courts and staff get their assigned active courts. A user with
        // neither gets an empty list.
        var courts = await _db.Courts
            .Where(c => (isAdmin || courtIds.Contains(c.Id)) && c.IsActive)
            .OrderBy(c => c.Name)
            .ToListAsync();

        return ApiResponse<IEnumerable<CourtDto>>.Ok(courts.Select(c => c.ToDto()));
    }

    public async Task<ApiResponse<bool>> DeleteBookingAsync(Guid id, string userRole)
    {
        // A hard delete limited to admins. Other roles can only change the status through
        // `UpdateBookingStatusAsync`.
        if (!CourtStaffAuthorization.IsAdmin(userRole))
        {
            return ApiResponse<bool>.Fail("Only administrators can delete bookings.");
        }

        var booking = await _db.Bookings.FindAsync(id);
        if (booking == null)
        {
            return ApiResponse<bool>.Fail("Booking not found.");
        }

        _db.Bookings.Remove(booking);
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true, "Booking deleted.");
    }

    private static List<CourtTimeSlotDto> BuildSlots(
        Court court,
        DateOnly date,
        List<Booking> bookings,
        Dictionary<string, string> userNames,
        bool showDetails)
    {
        var slots = new List<CourtTimeSlotDto>();
        var open = CourtPricing.NormalizeOpen(court.OpenHour);
        var close = CourtPricing.NormalizeClose(court.CloseHour);
        // Clamped to 15–240 minutes. This, together with `slotEnd` never exceeding `dayEnd`,
        // ensures the loop advances and ends.
        var slotMinutes = court.SlotMinutes is >= 15 and <= 240 ? court.SlotMinutes : 60;
        var (cursor, dayEnd) = CourtPricing.BusinessWindow(date, open, close);
        // Walks from the window start in steps of `slotMinutes`, truncating the last slot at the
        // window end. For example, a 08:00–21:00 window with 90-minute slots gives eight full
        // slots up to 20:00, then 20:00–21:00. An empty window returns an empty list.
        while (cursor < dayEnd)
        {
            var slotEnd = cursor.AddMinutes(slotMinutes);
            if (slotEnd > dayEnd)
            {
                slotEnd = dayEnd;
            }

            // A slot is taken if any booking overlaps it by the half-open test. A booking spanning
            // several slots marks each of them. Because `bookings` is sorted by start time, the
            // earliest overlapping booking is the one shown.
            var booking = bookings.FirstOrDefault(b => b.StartTime < slotEnd && b.EndTime > cursor);
            var isAvailable = booking == null;

            var slot = new CourtTimeSlotDto
            {
                StartTime = cursor,
                EndTime = slotEnd,
                Label = $"{cursor:HH:mm} - {slotEnd:HH:mm}",
                HourlyRate = CourtPricing.RateAt(court, cursor),
                IsAvailable = isAvailable
            };

            // Booking id, status and user name are exposed only to privileged callers. Others see
            // just whether the slot is free.
            if (!isAvailable && booking != null && showDetails)
            {
                slot.BookingId = booking.Id;
                slot.Status = booking.Status;
                slot.UserFullName = userNames.GetValueOrDefault(booking.UserId);
            }

            slots.Add(slot);
            cursor = slotEnd;
        }

        return slots;
    }

    private async Task EnsureCourtTranslationsAsync(IEnumerable<Court> courts)
    {
        var changed = false;
        // Only courts flagged by `NeedsCourtTranslation` are sent to the translator, and one save
        // covers all of them. When none needed translation, no database write happens.
        foreach (var court in courts.Where(c => c.NeedsCourtTranslation()))
        {
            await _translator.TranslateCourtAsync(court);
            changed = true;
        }

        if (changed)
        {
            await _db.SaveChangesAsync();
        }
    }
}
