/*
 * Manages requests from player accounts to gain CourtStaff or Organizer scope over chosen courts
 * or tournaments. CreateAsync checks the account, the scope and any duplicate pending request,
 * then stores the court and tournament ids as JSON text through SerializeIds. ApproveAsync reads
 * those ids back with DeserializeIds, checks them again, and updates the account. It then replaces
 * the user's assignments, marks the request Approved and rejects the user's other pending
 * requests, all in one final save. Every read method builds its result through MapAsync, which
 * looks up names for the stored ids. WhatsApp notifications are sent only after the data is saved,
 * and their errors are swallowed.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.StaffRoleRequests;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

public class StaffRoleRequestService : IStaffRoleRequestService
{
    /// <summary>
    /// Shared by SerializeIds and DeserializeIds so both sides use the same settings. For a
    /// List&lt;Guid&gt; the payload is a plain JSON array of GUID strings, so the naming policy has
    /// nothing to rename.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = null };
    private readonly AppDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly IWhatsAppMarketingService _whatsAppMarketing;

    public StaffRoleRequestService(
        AppDbContext db,
        UserManager<ApplicationUser> userManager,
        IWhatsAppMarketingService whatsAppMarketing)
    {
        _db = db;
        _userManager = userManager;
        _whatsAppMarketing = whatsAppMarketing;
    }

    public async Task<ApiResponse<StaffRoleRequestDto>> CreateAsync(string userId, CreateStaffRoleRequestDto request)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
            return ApiResponse<StaffRoleRequestDto>.Fail("User not found.");

        // Allow both new "Player" role and legacy "User" role accounts
        if (user.Role != "Player" && user.Role != "User")
            return ApiResponse<StaffRoleRequestDto>.Fail("Only players can request a staff role upgrade.");

        // Scope is checked before the duplicate check and the insert. Any non-null message stops
        // the request, and nothing is written.
        var scopeError = await ValidateScopeAsync(request);
        if (scopeError != null)
            return ApiResponse<StaffRoleRequestDto>.Fail(scopeError);

        // Only a pending request for the same role is blocked. A user may have a pending
        // CourtStaff request and a pending Organizer request at once, and ApproveAsync rejects
        // whichever one is left after the other is approved.
        var hasPending = await _db.StaffRoleRequests.AnyAsync(r =>
            r.UserId == userId &&
            r.RequestedRole == request.RequestedRole &&
            r.Status == StaffRoleRequestStatus.Pending);

        if (hasPending)
            return ApiResponse<StaffRoleRequestDto>.Fail("You already have a pending request for this role.");

        // SerializeIds removes duplicate ids before storing. Blank company names and notes are
        // stored as null rather than as empty or whitespace text.
        var entity = new StaffRoleRequest
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            RequestedRole = request.RequestedRole,
            Status = StaffRoleRequestStatus.Pending,
            CourtIdsJson = SerializeIds(request.CourtIds),
            TournamentIdsJson = SerializeIds(request.TournamentIds),
            CompanyName = string.IsNullOrWhiteSpace(request.CompanyName) ? null : request.CompanyName.Trim(),
            Note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim(),
            CreatedAt = DateTime.UtcNow
        };

        _db.StaffRoleRequests.Add(entity);
        // The request is saved before the alert is queued, so a messaging failure cannot lose a
        // stored request.
        await _db.SaveChangesAsync();

        // Notify admin (new registration alert)
        try { await _whatsAppMarketing.QueueAdminNewRegistrationAlertAsync(userId); }
        catch { /* never block business logic on messaging failure */ }

        var dto = await MapAsync(entity, user);
        return ApiResponse<StaffRoleRequestDto>.Ok(dto, "Staff role request submitted for review.");
    }

    public async Task<ApiResponse<IEnumerable<StaffRoleRequestDto>>> GetMineAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
            return ApiResponse<IEnumerable<StaffRoleRequestDto>>.Fail("User not found.");

        // Newest first. Each row then goes through MapAsync, which can run up to two name queries
        // per request.
        var rows = await _db.StaffRoleRequests
            .Where(r => r.UserId == userId)
            .OrderByDescending(r => r.CreatedAt)
            .ToListAsync();

        var mapped = new List<StaffRoleRequestDto>();
        foreach (var r in rows)
            mapped.Add(await MapAsync(r, user));

        return ApiResponse<IEnumerable<StaffRoleRequestDto>>.Ok(mapped);
    }

    /// <summary>
    /// A null status returns requests in every status.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<StaffRoleRequestDto>>> GetAdminListAsync(StaffRoleRequestStatus? status = null)
    {
        var query = _db.StaffRoleRequests.AsQueryable();
        if (status.HasValue)
            query = query.Where(r => r.Status == status.Value);

        var rows = await query.OrderByDescending(r => r.CreatedAt).ToListAsync();
        // Users are loaded in one query for all distinct request owners instead of one lookup per
        // row.
        var userIds = rows.Select(r => r.UserId).Distinct().ToList();

        var users = await _userManager.Users
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id);

        var mapped = new List<StaffRoleRequestDto>();
        foreach (var r in rows)
        {
            // If the account no longer exists, user stays null. MapAsync then leaves name, email
            // and phone null and reports both user flags as false.
            users.TryGetValue(r.UserId, out var user);
            mapped.Add(await MapAsync(r, user));
        }

        return ApiResponse<IEnumerable<StaffRoleRequestDto>>.Ok(mapped);
    }

    /// <summary>
    /// Only a Pending request can be approved. Every failure return below comes before the final
    /// SaveChangesAsync, so the request and its assignments are not saved when validation fails.
    /// </summary>
    public async Task<ApiResponse<StaffRoleRequestDto>> ApproveAsync(Guid id, string adminUserId)
    {
        var entity = await _db.StaffRoleRequests.FirstOrDefaultAsync(r => r.Id == id);
        if (entity == null)
            return ApiResponse<StaffRoleRequestDto>.Fail("Request not found.");

        if (entity.Status != StaffRoleRequestStatus.Pending)
            return ApiResponse<StaffRoleRequestDto>.Fail("Only pending requests can be approved.");

        var user = await _userManager.FindByIdAsync(entity.UserId);
        if (user == null)
            return ApiResponse<StaffRoleRequestDto>.Fail("User not found.");

        var courtIds = DeserializeIds(entity.CourtIdsJson);
        var tournamentIds = DeserializeIds(entity.TournamentIdsJson);

        if (entity.RequestedRole == UserRole.CourtStaff)
        {
            if (courtIds.Count == 0)
                return ApiResponse<StaffRoleRequestDto>.Fail("Request has no courts.");

            // This checks the ids against the courts that exist now, not when the request was
            // made. The stored list has no duplicates, so the counts are comparable. For example,
            // stored [A, B] with B since deleted gives 1 ≠ 2, and the request fails.
            var validCourts = await _db.Courts.CountAsync(c => courtIds.Contains(c.Id));
            if (validCourts != courtIds.Count)
                return ApiResponse<StaffRoleRequestDto>.Fail("One or more courts were not found.");

            // Players keep their Player role; other non-admin accounts become CourtStaff
            if (user.Role != "Admin")
            {
                // A player profile, or a current role of Player or legacy User, makes the account
                // Player, so a legacy User is rewritten to Player here. Only an account with
                // neither gets CourtStaff. An Admin's role is never touched.
                var hasPlayerProfile = await _db.PlayerProfiles.AsNoTracking().AnyAsync(p => p.UserId == user.Id)
                    || user.Role == "Player" || user.Role == "User";
                user.Role = hasPlayerProfile ? UserRole.Player.ToString() : UserRole.CourtStaff.ToString();
            }

            // Existing court links are replaced, not merged. Approving [C] for a user linked to A
            // and B leaves only C.
            var existingCourtLinks = await _db.CourtStaffAssignments.Where(a => a.UserId == user.Id).ToListAsync();
            if (existingCourtLinks.Count > 0)
                _db.CourtStaffAssignments.RemoveRange(existingCourtLinks);

            foreach (var courtId in courtIds.Distinct())
            {
                _db.CourtStaffAssignments.Add(new CourtStaffAssignment
                {
                    Id = Guid.NewGuid(),
                    UserId = user.Id,
                    CourtId = courtId,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }
        else if (entity.RequestedRole == UserRole.Organizer)
        {
            if (tournamentIds.Count == 0)
                return ApiResponse<StaffRoleRequestDto>.Fail("Request has no tournaments.");

            var validTournaments = await _db.Tournaments.CountAsync(t => tournamentIds.Contains(t.Id));
            if (validTournaments != tournamentIds.Count)
                return ApiResponse<StaffRoleRequestDto>.Fail("One or more tournaments were not found.");

            // Players keep their Player role; other non-admin accounts become Organizer
            if (user.Role != "Admin")
            {
                var hasPlayerProfile = await _db.PlayerProfiles.AsNoTracking().AnyAsync(p => p.UserId == user.Id)
                    || user.Role == "Player" || user.Role == "User";
                user.Role = hasPlayerProfile ? UserRole.Player.ToString() : UserRole.Organizer.ToString();
            }

            // A new organizer profile falls back to the user's full name when no company name was
            // given. An existing profile's name is overwritten only by a non-blank one.
            var organizer = await _db.OrganizerProfiles.FirstOrDefaultAsync(p => p.UserId == user.Id);
            if (organizer == null)
            {
                organizer = new OrganizerProfile
                {
                    Id = Guid.NewGuid(),
                    UserId = user.Id,
                    CompanyName = string.IsNullOrWhiteSpace(entity.CompanyName) ? user.FullName : entity.CompanyName!,
                    CreatedAt = DateTime.UtcNow
                };
                _db.OrganizerProfiles.Add(organizer);
            }
            else if (!string.IsNullOrWhiteSpace(entity.CompanyName))
            {
                organizer.CompanyName = entity.CompanyName!;
            }

            // Tournament links are replaced the same way as court links. The new links are created
            // already approved, with ApprovedAt set.
            var existingTournamentLinks = await _db.TournamentStaffAssignments.Where(a => a.UserId == user.Id).ToListAsync();
            if (existingTournamentLinks.Count > 0)
                _db.TournamentStaffAssignments.RemoveRange(existingTournamentLinks);

            foreach (var tournamentId in tournamentIds.Distinct())
            {
                _db.TournamentStaffAssignments.Add(new TournamentStaffAssignment
                {
                    Id = Guid.NewGuid(),
                    UserId = user.Id,
                    TournamentId = tournamentId,
                    IsApproved = true,
                    CreatedAt = DateTime.UtcNow,
                    ApprovedAt = DateTime.UtcNow
                });
            }
        }
        else
        {
            // Any other role is rejected before the account or any assignment is changed.
            return ApiResponse<StaffRoleRequestDto>.Fail("Invalid requested role.");
        }

        // This is read before the flag is cleared, so the welcome message below goes only to
        // accounts that were still awaiting approval until now.
        var wasPending = user.PendingApproval;
        user.IsActive = true;
        user.PendingApproval = false;
        // If the identity update fails, the method returns before the request is marked Approved.
        var identityUpdate = await _userManager.UpdateAsync(user);
        if (!identityUpdate.Succeeded)
            return ApiResponse<StaffRoleRequestDto>.Fail("Failed to update user.", identityUpdate.Errors.Select(e => e.Description));

        entity.Status = StaffRoleRequestStatus.Approved;
        entity.ReviewedAt = DateTime.UtcNow;
        entity.ReviewedByUserId = adminUserId;

        // Other pending requests of the same user are auto-rejected by the same admin. The default
        // note is added only when the user left none, so a user's own note is kept.
        var otherPendings = await _db.StaffRoleRequests
            .Where(r => r.UserId == user.Id && r.Id != entity.Id && r.Status == StaffRoleRequestStatus.Pending)
            .ToListAsync();
        foreach (var other in otherPendings)
        {
            other.Status = StaffRoleRequestStatus.Rejected;
            other.ReviewedAt = DateTime.UtcNow;
            other.ReviewedByUserId = adminUserId;
            other.Note = string.IsNullOrWhiteSpace(other.Note)
                ? "Auto-rejected: another staff role was approved."
                : other.Note;
        }

        // This single save writes the request status, the auto-rejections, the assignment changes
        // and any new organizer profile.
        await _db.SaveChangesAsync();

        // Fire welcome message now that the user is active
        if (wasPending)
        {
            try { await _whatsAppMarketing.QueueWelcomeMessageAsync(user.Id); }
            catch { /* never block business logic */ }
        }

        var dto = await MapAsync(entity, user);
        return ApiResponse<StaffRoleRequestDto>.Ok(dto, "Staff role request approved.");
    }

    /// <summary>
    /// Only Pending requests can be rejected. No role or assignment is changed here.
    /// </summary>
    public async Task<ApiResponse<StaffRoleRequestDto>> RejectAsync(Guid id, string adminUserId)
    {
        var entity = await _db.StaffRoleRequests.FirstOrDefaultAsync(r => r.Id == id);
        if (entity == null)
            return ApiResponse<StaffRoleRequestDto>.Fail("Request not found.");

        if (entity.Status != StaffRoleRequestStatus.Pending)
            return ApiResponse<StaffRoleRequestDto>.Fail("Only pending requests can be rejected.");

        // The user is not checked for null here, because MapAsync accepts a missing user.
        var user = await _userManager.FindByIdAsync(entity.UserId);
        entity.Status = StaffRoleRequestStatus.Rejected;
        entity.ReviewedAt = DateTime.UtcNow;
        entity.ReviewedByUserId = adminUserId;

        await _db.SaveChangesAsync();

        var dto = await MapAsync(entity, user);
        return ApiResponse<StaffRoleRequestDto>.Ok(dto, "Staff role request rejected.");
    }

    /// <summary>
    /// Returns null when the scope is valid, or an error message otherwise. It is static so any
    /// context can be passed in. It compares the count against the distinct ids because request
    /// lists may repeat ids. For example, [A, A, B] with both existing gives 2 == 2, which passes.
    /// </summary>
    public static async Task<string?> ValidateScopeAsync(AppDbContext db, CreateStaffRoleRequestDto request)
    {
        if (request.RequestedRole == UserRole.CourtStaff)
        {
            if (request.CourtIds.Count == 0)
                return "Select at least one court.";

            var validCourts = await db.Courts.CountAsync(c => request.CourtIds.Contains(c.Id));
            if (validCourts != request.CourtIds.Distinct().Count())
                return "One or more courts were not found.";
            return null;
        }

        if (request.RequestedRole == UserRole.Organizer)
        {
            if (request.TournamentIds.Count == 0)
                return "Select at least one tournament.";

            var validTournaments = await db.Tournaments.CountAsync(t => request.TournamentIds.Contains(t.Id));
            if (validTournaments != request.TournamentIds.Distinct().Count())
                return "One or more tournaments were not found.";
            return null;
        }

        // Any role other than CourtStaff or Organizer is refused here, which also keeps
        // CreateAsync from storing such a request.
        return "Requested role must be CourtStaff or Organizer.";
    }

    /// <summary>
    /// Uses this service's own context for the static check.
    /// </summary>
    private Task<string?> ValidateScopeAsync(CreateStaffRoleRequestDto request)
        => ValidateScopeAsync(_db, request);

    /// <summary>
    /// Names are looked up with Contains, so ids that no longer match a row add no name. The name
    /// lists can be shorter than the id lists, and their order follows the query result, not the
    /// stored ids.
    /// </summary>
    private async Task<StaffRoleRequestDto> MapAsync(StaffRoleRequest entity, ApplicationUser? user)
    {
        var courtIds = DeserializeIds(entity.CourtIdsJson);
        var tournamentIds = DeserializeIds(entity.TournamentIdsJson);

        // An empty id list skips the database query completely.
        var courtNames = courtIds.Count == 0
            ? new List<string>()
            : await _db.Courts.Where(c => courtIds.Contains(c.Id)).Select(c => c.Name).ToListAsync();

        var tournamentNames = tournamentIds.Count == 0
            ? new List<string>()
            : await _db.Tournaments.Where(t => tournamentIds.Contains(t.Id)).Select(t => t.Name).ToListAsync();

        return new StaffRoleRequestDto
        {
            Id = entity.Id,
            UserId = entity.UserId,
            FullName = user?.FullName,
            Email = user?.Email,
            PhoneNumber = user?.PhoneNumber,
            RequestedRole = entity.RequestedRole.ToString(),
            Status = entity.Status.ToString(),
            CourtIds = courtIds,
            CourtNames = courtNames,
            TournamentIds = tournamentIds,
            TournamentNames = tournamentNames,
            CompanyName = entity.CompanyName,
            Note = entity.Note,
            CreatedAt = entity.CreatedAt,
            ReviewedAt = entity.ReviewedAt,
            UserPendingApproval = user?.PendingApproval ?? false,
            UserIsActive = user?.IsActive ?? false
        };
    }

    /// <summary>
    /// Distinct keeps the first occurrence of each id in its original order. For example, [A, B, A]
    /// is stored as [A, B].
    /// </summary>
    public static string SerializeIds(IEnumerable<Guid> ids) =>
        JsonSerializer.Serialize(ids.Distinct().ToList(), JsonOpts);

    /// <summary>
    /// Null, blank and unparsable text all give an empty list, and so does the JSON literal null
    /// through the ?? fallback. ApproveAsync treats an empty list as having no scope and fails.
    /// </summary>
    public static List<Guid> DeserializeIds(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new List<Guid>();
        try
        {
            return JsonSerializer.Deserialize<List<Guid>>(json, JsonOpts) ?? new List<Guid>();
        }
        catch
        {
            return new List<Guid>();
        }
    }
}
