/*
 * Provides the administrator back end: dashboard counts, the user grid and user editing, account
 * creation for any role, activation, password resets, soft-deleted media records, account deletion
 * and merging two player accounts. Account rows go through ASP.NET Core Identity's UserManager,
 * while profiles, staff assignments and everything a user owns go through the EF Core
 * AppDbContext. Mutating methods stage context changes and commit them with a single
 * SaveChangesAsync. Deletions clear dependent rows before UserManager.DeleteAsync runs. Several
 * update paths then rebuild their response through GetUserOverviewsAsync or LoadUserOverviewAsync,
 * and both feed MapUserOverview. Roles are stored as strings on the user and compared against
 * nameof(UserRole.X), and validation failures come back as ApiResponse.Fail values rather than
 * exceptions.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs;
using DorlaLio.Application.DTOs.Admin;
using DorlaLio.Application.DTOs.Auth;
using DorlaLio.Application.DTOs.Media;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Helpers;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

/// <summary>
/// Holds no state beyond the injected services, and all methods share the one AppDbContext
/// instance. Changes that a helper such as UpsertPlayerDetailsAsync stages on the context are
/// written by the calling method's later SaveChangesAsync.
/// </summary>
public class AdminService : IAdminService
{
    /// <summary>
    /// EF Core context used for profiles, assignments, media and all user-owned rows. Its tracked
    /// changes are persisted only by the explicit SaveChangesAsync calls in this class.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Handles ApplicationUser lookups, creation, email and user-name changes, password resets and
    /// deletion. These go through the manager rather than the context so that Identity's validators
    /// and normalized fields are applied.
    /// </summary>
    private readonly UserManager<ApplicationUser> _userManager;
    /// <summary>
    /// Supplies display settings; only the media sort mode is read, in GetAllMediaAsync.
    /// </summary>
    private readonly IContentDisplayService _displayService;
    /// <summary>
    /// Used for the welcome message on approval and for sending login credentials;
    /// SendLoginCredentialsWhatsAppAsync forwards to it unchanged.
    /// </summary>
    private readonly IWhatsAppMarketingService _whatsAppMarketing;

    public AdminService(
        AppDbContext db,
        UserManager<ApplicationUser> userManager,
        IContentDisplayService displayService,
        IWhatsAppMarketingService whatsAppMarketing)
    {
        _db = db;
        _userManager = userManager;
        _displayService = displayService;
        _whatsAppMarketing = whatsAppMarketing;
    }

    /// <summary>
    /// Each count is awaited in turn inside the initializer, so the queries run one after another
    /// on the same context; a DbContext cannot run concurrent operations. Users are counted through
    /// UserManager, and ActiveCourts counts only courts with IsActive set.
    /// </summary>
    public async Task<ApiResponse<DashboardStatsDto>> GetDashboardStatsAsync()
    {
        var stats = new DashboardStatsDto
        {
            TotalUsers = await _userManager.Users.CountAsync(),
            TotalTournaments = await _db.Tournaments.CountAsync(),
            TotalMatches = await _db.Matches.CountAsync(),
            TotalBookings = await _db.Bookings.CountAsync(),
            TotalNewsArticles = await _db.NewsArticles.CountAsync(),
            ActiveCourts = await _db.Courts.CountAsync(c => c.IsActive)
        };

        return ApiResponse<DashboardStatsDto>.Ok(stats);
    }

    /// <summary>
    /// Returns every account ordered by FullName and mapped with the ToDto extension. There is no
    /// paging, so the whole user table is materialised.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<UserDto>>> GetAllUsersAsync()
    {
        var users = await _userManager.Users
            .OrderBy(u => u.FullName)
            .ToListAsync();

        // Select is deferred, so ToDto runs when the sequence is enumerated, over the list already
        // in memory.
        var dtos = users.Select(u => u.ToDto());
        return ApiResponse<IEnumerable<UserDto>>.Ok(dtos);
    }

    /// <summary>
    /// Builds the admin user grid, newest accounts first. It loads all users, then fetches court
    /// assignments with Court, tournament assignments with Tournament, organizer profiles and
    /// player profiles for those ids in four batched queries. These are joined in memory per user
    /// through MapUserOverview instead of querying once per user.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<AdminUserOverviewDto>>> GetUserOverviewsAsync()
    {
        var users = await _userManager.Users
            .OrderByDescending(u => u.CreatedAt)
            .ToListAsync();

        // Each Contains below sends this id list to the database as an IN filter. With no users
        // the list is empty and each query returns nothing.
        var userIds = users.Select(u => u.Id).ToList();
        var courtAssignments = await _db.CourtStaffAssignments
            .Include(a => a.Court)
            .Where(a => userIds.Contains(a.UserId))
            .ToListAsync();

        var tournamentAssignments = await _db.TournamentStaffAssignments
            .Include(a => a.Tournament)
            .Where(a => userIds.Contains(a.UserId))
            .ToListAsync();

        // At most one organizer profile per user is expected here, because ToDictionaryAsync
        // throws on a duplicate UserId key; the same holds for player profiles below.
        var organizerProfiles = await _db.OrganizerProfiles
            .Where(p => userIds.Contains(p.UserId))
            .ToDictionaryAsync(p => p.UserId);

        var playerProfiles = await _db.PlayerProfiles
            .Where(p => userIds.Contains(p.UserId))
            .ToDictionaryAsync(p => p.UserId);

        // GetValueOrDefault gives null for users without a profile, and MapUserOverview reads
        // those with null-conditional access. Each user's Where calls scan the full assignment
        // lists, so the cost grows with users times assignments.
        var dtos = users.Select(user => MapUserOverview(
            user,
            courtAssignments.Where(a => a.UserId == user.Id),
            tournamentAssignments.Where(a => a.UserId == user.Id),
            organizerProfiles.GetValueOrDefault(user.Id),
            playerProfiles.GetValueOrDefault(user.Id)));
        return ApiResponse<IEnumerable<AdminUserOverviewDto>>.Ok(dtos);
    }

    /// <summary>
    /// Edits an account from the admin grid in a fixed order. The self-deactivation guard and
    /// lookup come first. Names, email, phone and the active flag are then written with
    /// UserManager.UpdateAsync, and an optional password reset follows. Last, role-specific profile
    /// and assignment changes are staged on the context and saved together before the overview is
    /// rebuilt.
    /// </summary>
    public async Task<ApiResponse<AdminUserOverviewDto>> UpdateAdminUserAsync(
        string userId,
        UpdateAdminUserRequest request,
        string actingUserId)
    {
        // An admin may still edit their own account as long as IsActive stays true; only self plus
        // deactivation is refused.
        if (userId == actingUserId && !request.IsActive)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("You cannot deactivate your own account.");
        }

        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("User not found.");
        }

        // Name fallback chain: FullNameAr, then FullName, then the stored FullName, then a fixed
        // Arabic placeholder. Example: FullNameAr blank and FullName "  Name A " gives "Name A",
        // which becomes both the account's FullName and the profile's Arabic name.
        var nameAr = FirstNonEmpty(request.FullNameAr, request.FullName, user.FullName);
        // The English name is optional and becomes null when blank. It is stored only on the
        // player profile, never on the user row.
        var nameEn = string.IsNullOrWhiteSpace(request.FullNameEn) ? null : request.FullNameEn.Trim();
        user.FullName = nameAr;

        // A blank Email leaves the stored address unchanged, so the address cannot be cleared
        // through this method.
        if (!string.IsNullOrWhiteSpace(request.Email))
        {
            var nextEmail = request.Email.Trim();
            if (!string.Equals(user.Email, nextEmail, StringComparison.OrdinalIgnoreCase))
            {
                var existing = await _userManager.FindByEmailAsync(nextEmail);
                // Another account holding the address blocks the change; finding this same account
                // is allowed.
                if (existing is not null && existing.Id != user.Id)
                {
                    return ApiResponse<AdminUserOverviewDto>.Fail("Email is already registered.");
                }

                var emailResult = await _userManager.SetEmailAsync(user, nextEmail);
                if (!emailResult.Succeeded)
                {
                    return ApiResponse<AdminUserOverviewDto>.Fail(
                        "Failed to update email.",
                        emailResult.Errors.Select(e => e.Description));
                }

                // Keeps the user name equal to the email, as every create path in this class sets
                // both to the same value.
                var userNameResult = await _userManager.SetUserNameAsync(user, nextEmail);
                if (!userNameResult.Succeeded)
                {
                    return ApiResponse<AdminUserOverviewDto>.Fail(
                        "Failed to update email.",
                        userNameResult.Errors.Select(e => e.Description));
                }
            }
        }

        // Unlike email, a blank phone becomes null and clears the stored number. Uniqueness is an
        // exact string match against all other users, so differently formatted numbers are not
        // treated as duplicates.
        var phone = string.IsNullOrWhiteSpace(request.PhoneNumber) ? null : request.PhoneNumber.Trim();
        if (phone is not null &&
            await _userManager.Users.AnyAsync(u => u.Id != user.Id && u.PhoneNumber == phone))
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("Phone number is already registered.");
        }

        user.PhoneNumber = phone;
        // Activating also clears PendingApproval. Deactivating leaves the flag as it was, so a
        // pending user set inactive stays pending.
        user.IsActive = request.IsActive;
        if (request.IsActive)
        {
            user.PendingApproval = false;
        }

        // Persists the account fields now, separately from the context changes this method stages
        // later.
        var updateResult = await _userManager.UpdateAsync(user);
        if (!updateResult.Succeeded)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail(
                "Failed to update user.",
                updateResult.Errors.Select(e => e.Description));
        }

        // A non-blank Password is applied through a freshly generated reset token, so no current
        // password is needed. Identity's password validators still run on the new value.
        if (!string.IsNullOrWhiteSpace(request.Password))
        {
            var resetToken = await _userManager.GeneratePasswordResetTokenAsync(user);
            var passwordResult = await _userManager.ResetPasswordAsync(user, resetToken, request.Password);
            if (!passwordResult.Succeeded)
            {
                return ApiResponse<AdminUserOverviewDto>.Fail(
                    "Failed to update password.",
                    passwordResult.Errors.Select(e => e.Description));
            }
        }

        // Profile and scope handling follows the stored Role, not the request, so this method
        // never changes a user's role. A Role string that does not parse as UserRole skips this
        // block, and only the account fields above are kept.
        if (Enum.TryParse<UserRole>(user.Role, ignoreCase: true, out var role))
        {
            switch (role)
            {
                // Players keep full player details, with the profile created if missing, and may
                // also hold court and tournament scopes; SyncStaffScopesForPlayerAsync replaces
                // both assignment sets.
                case UserRole.Player:
                    await UpsertPlayerDetailsAsync(userId, request, nameAr, nameEn, createIfMissing: true);
                    await SyncStaffScopesForPlayerAsync(userId, request);
                    break;

                // Organizer: ensures an organizer profile exists, optionally renames the company,
                // validates tournament ids and replaces all tournament assignments. Court
                // assignments are left as they are.
                case UserRole.Organizer:
                    var profile = await _db.OrganizerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
                    if (profile is null)
                    {
                        profile = new OrganizerProfile
                        {
                            Id = Guid.NewGuid(),
                            UserId = userId,
                            CompanyName = request.FullName.Trim(),
                            CreatedAt = DateTime.UtcNow
                        };
                        _db.OrganizerProfiles.Add(profile);
                    }

                    if (!string.IsNullOrWhiteSpace(request.CompanyName))
                    {
                        profile.CompanyName = request.CompanyName.Trim();
                    }

                    // Validation compares the number of matching rows with the list length, so the
                    // list must not repeat an id: [t1, t1] finds 1 row against 2 requested and
                    // fails.
                    if (request.TournamentIds.Count > 0)
                    {
                        var tournamentsFound = await _db.Tournaments
                            .CountAsync(t => request.TournamentIds.Contains(t.Id));
                        if (tournamentsFound != request.TournamentIds.Count)
                        {
                            return ApiResponse<AdminUserOverviewDto>.Fail("One or more tournaments were not found.");
                        }
                    }

                    // Assignments are replaced wholesale: every existing row is removed and the
                    // requested ones are re-added. An empty TournamentIds therefore removes all
                    // assignments. Each new row takes its approval state from
                    // ApproveTournamentsImmediately, whatever its earlier state was.
                    var existingAssignments = await _db.TournamentStaffAssignments
                        .Where(a => a.UserId == userId)
                        .ToListAsync();
                    _db.TournamentStaffAssignments.RemoveRange(existingAssignments);

                    foreach (var tournamentId in request.TournamentIds.Distinct())
                    {
                        _db.TournamentStaffAssignments.Add(new TournamentStaffAssignment
                        {
                            Id = Guid.NewGuid(),
                            UserId = userId,
                            TournamentId = tournamentId,
                            IsApproved = request.ApproveTournamentsImmediately,
                            ApprovedAt = request.ApproveTournamentsImmediately ? DateTime.UtcNow : null,
                            CreatedAt = DateTime.UtcNow
                        });
                    }

                    break;

                // Court staff must keep at least one court. The ids are validated by row count
                // like tournament ids, so a repeated id fails, and then all court assignments are
                // replaced; tournament assignments are not touched.
                case UserRole.CourtStaff:
                    if (request.CourtIds.Count == 0)
                    {
                        return ApiResponse<AdminUserOverviewDto>.Fail(
                            "Court staff requires at least one assigned court.");
                    }

                    var courtsFound = await _db.Courts
                        .Where(c => request.CourtIds.Contains(c.Id))
                        .ToListAsync();
                    if (courtsFound.Count != request.CourtIds.Count)
                    {
                        return ApiResponse<AdminUserOverviewDto>.Fail("One or more courts were not found.");
                    }

                    var courtAssignments = await _db.CourtStaffAssignments
                        .Where(a => a.UserId == userId)
                        .ToListAsync();
                    _db.CourtStaffAssignments.RemoveRange(courtAssignments);

                    foreach (var courtId in request.CourtIds.Distinct())
                    {
                        _db.CourtStaffAssignments.Add(new CourtStaffAssignment
                        {
                            Id = Guid.NewGuid(),
                            UserId = userId,
                            CourtId = courtId,
                            CreatedAt = DateTime.UtcNow
                        });
                    }

                    break;
            }

            // For roles other than Player, an existing player profile is always updated. A missing
            // one is created only when an English name, gender, birth date or avatar was supplied;
            // country and ranking alone do not create it.
            if (role != UserRole.Player)
            {
                await UpsertPlayerDetailsAsync(
                    userId,
                    request,
                    nameAr,
                    nameEn,
                    createIfMissing: HasPersonalDetails(request, nameEn));
            }
        }

        // One save commits every context change staged above, including those made inside the
        // helper methods.
        await _db.SaveChangesAsync();

        // The response reuses GetUserOverviewsAsync, which loads every user and their scopes and
        // then picks this id. The Fail branch covers the user disappearing between the save and
        // the reload.
        var dto = (await GetUserOverviewsAsync()).Data?.FirstOrDefault(u => u.Id == userId);
        return dto is null
            ? ApiResponse<AdminUserOverviewDto>.Fail("User not found.")
            : ApiResponse<AdminUserOverviewDto>.Ok(dto, "User updated.");
    }

    /// <summary>
    /// Grants court-staff and/or organizer scope to a non-admin account, with Arabic-language
    /// messages; the caller cannot target their own account or an Admin. A scope is switched on by
    /// its nullable flag or, when the flag is null, by Role naming it. A scope is removed only when
    /// its flag is explicitly false. The stored role is then recomputed, the account is activated
    /// and approved, and the result is rebuilt from GetUserOverviewsAsync.
    /// </summary>
    public async Task<ApiResponse<AdminUserOverviewDto>> AssignUserStaffScopeAsync(
        string userId,
        AssignUserStaffScopeRequest request,
        string actingUserId)
    {
        // Ordinal comparison: the ids must match exactly to count as the caller's own account.
        if (string.Equals(userId, actingUserId, StringComparison.Ordinal))
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("لا يمكن تعديل صلاحيات حسابك الحالي من هنا.");
        }

        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("المستخدم غير موجود.");
        }

        var currentRole = user.Role;
        if (currentRole == nameof(UserRole.Admin))
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("لا يمكن تحويل حساب المدير بهذه الطريقة.");
        }

        // Example: EnableCourtStaff null with Role "courtstaff" gives enableCourt true, while
        // EnableCourtStaff false overrides any Role. Because the fallback compares a single Role
        // string, it can turn on only one scope; enabling both needs explicit flags.
        var enableCourt = request.EnableCourtStaff
            ?? string.Equals(request.Role, "CourtStaff", StringComparison.OrdinalIgnoreCase);
        var enableOrganizer = request.EnableOrganizer
            ?? string.Equals(request.Role, "Organizer", StringComparison.OrdinalIgnoreCase);

        // At least one scope must end up enabled, so this method never strips every scope; a
        // removal happens only alongside enabling the other scope.
        if (!enableCourt && !enableOrganizer)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("فعّل مسؤول ملعب و/أو منظم بطولة.");
        }

        if (enableCourt)
        {
            // Court ids must be non-empty and free of repeats, since the row count must equal the
            // list length; all existing court assignments are then replaced by the requested ones.
            if (request.CourtIds.Count == 0)
            {
                return ApiResponse<AdminUserOverviewDto>.Fail("اختَر ملعب واحد على الأقل لمسؤول الملعب.");
            }

            var courtsFound = await _db.Courts
                .Where(c => request.CourtIds.Contains(c.Id))
                .ToListAsync();
            if (courtsFound.Count != request.CourtIds.Count)
            {
                return ApiResponse<AdminUserOverviewDto>.Fail("واحد أو أكثر من الملاعب غير موجود.");
            }

            var existingCourtAssignments = await _db.CourtStaffAssignments
                .Where(a => a.UserId == userId)
                .ToListAsync();
            if (existingCourtAssignments.Count > 0)
            {
                _db.CourtStaffAssignments.RemoveRange(existingCourtAssignments);
            }

            foreach (var courtId in request.CourtIds.Distinct())
            {
                _db.CourtStaffAssignments.Add(new CourtStaffAssignment
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    CourtId = courtId,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }
        else if (request.EnableCourtStaff == false)
        {
            // Reached only for an explicit false flag. A null flag with Role naming the other
            // scope leaves existing court assignments untouched.
            var removed = await _db.CourtStaffAssignments
                .Where(a => a.UserId == userId)
                .ToListAsync();
            if (removed.Count > 0)
            {
                _db.CourtStaffAssignments.RemoveRange(removed);
            }
        }

        if (enableOrganizer)
        {
            if (request.TournamentIds.Count == 0)
            {
                return ApiResponse<AdminUserOverviewDto>.Fail("اختَر بطولة واحدة على الأقل للمنظم.");
            }

            // Same count check as for courts: every id must exist and none may repeat.
            var tournamentsFound = await _db.Tournaments
                .CountAsync(t => request.TournamentIds.Contains(t.Id));
            if (tournamentsFound != request.TournamentIds.Count)
            {
                return ApiResponse<AdminUserOverviewDto>.Fail("واحدة أو أكثر من البطولات غير موجودة.");
            }

            // An existing profile keeps its CompanyName unless a non-blank one is sent; a new
            // profile falls back to the user's FullName.
            var profile = await _db.OrganizerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
            if (profile is null)
            {
                profile = new OrganizerProfile
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    CompanyName = string.IsNullOrWhiteSpace(request.CompanyName)
                        ? user.FullName
                        : request.CompanyName.Trim(),
                    CreatedAt = DateTime.UtcNow
                };
                _db.OrganizerProfiles.Add(profile);
            }
            else if (!string.IsNullOrWhiteSpace(request.CompanyName))
            {
                profile.CompanyName = request.CompanyName.Trim();
            }

            // Replaces all tournament assignments with the requested ones, each approved or
            // pending according to ApproveTournamentsImmediately.
            var existingTournamentAssignments = await _db.TournamentStaffAssignments
                .Where(a => a.UserId == userId)
                .ToListAsync();
            if (existingTournamentAssignments.Count > 0)
            {
                _db.TournamentStaffAssignments.RemoveRange(existingTournamentAssignments);
            }

            foreach (var tournamentId in request.TournamentIds.Distinct())
            {
                _db.TournamentStaffAssignments.Add(new TournamentStaffAssignment
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    TournamentId = tournamentId,
                    IsApproved = request.ApproveTournamentsImmediately,
                    ApprovedAt = request.ApproveTournamentsImmediately ? DateTime.UtcNow : null,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }
        else if (request.EnableOrganizer == false)
        {
            // Reached only for an explicit false flag; a null flag leaves existing tournament
            // assignments as they are.
            var removed = await _db.TournamentStaffAssignments
                .Where(a => a.UserId == userId)
                .ToListAsync();
            if (removed.Count > 0)
            {
                _db.TournamentStaffAssignments.RemoveRange(removed);
            }
        }

        // AsNoTracking is used because only existence is needed. A Player or User role counts as
        // having a player profile even without one, so such accounts end up with Player as their
        // stored role and gain scopes only through assignments.
        var hasPlayerProfile = await _db.PlayerProfiles
            .AsNoTracking()
            .AnyAsync(p => p.UserId == userId);
        if (!hasPlayerProfile && (currentRole == nameof(UserRole.Player) || currentRole == nameof(UserRole.User)))
        {
            hasPlayerProfile = true;
        }

        // Role precedence: Player wins when there is a player profile, a Player or User role, or a
        // blank role; otherwise Organizer, then CourtStaff. Example: a CourtStaff account without
        // a player profile and with both scopes enabled becomes Organizer and keeps its court
        // assignments. An Organizer without a player profile that gets only court scope becomes
        // CourtStaff, and its tournament rows stay unless EnableOrganizer was false.
        if (hasPlayerProfile || string.IsNullOrWhiteSpace(user.Role))
        {
            user.Role = nameof(UserRole.Player);
        }
        else if (enableOrganizer)
        {
            user.Role = nameof(UserRole.Organizer);
        }
        else if (enableCourt)
        {
            user.Role = nameof(UserRole.CourtStaff);
        }

        // Assigning scope also activates and approves the account, whatever its prior state.
        user.IsActive = true;
        user.PendingApproval = false;

        // UpdateAsync writes the user row first; the assignment and profile changes are then
        // committed by SaveChangesAsync.
        var updateResult = await _userManager.UpdateAsync(user);
        if (!updateResult.Succeeded)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail(
                "تعذر تحديث صلاحيات المستخدم.",
                updateResult.Errors.Select(e => e.Description));
        }

        await _db.SaveChangesAsync();

        var dto = (await GetUserOverviewsAsync()).Data?.FirstOrDefault(u => u.Id == userId);
        return dto is null
            ? ApiResponse<AdminUserOverviewDto>.Fail("المستخدم غير موجود.")
            : ApiResponse<AdminUserOverviewDto>.Ok(
                dto,
                "تم حفظ الصلاحيات. الحساب يقدر يدخل كلاعب و/أو مسؤول ملعب و/أو منظم بطولة حسب التعيين.");
    }

    /// <summary>
    /// In-memory mapper shared by the grid and single-user loaders; it expects the Court and
    /// Tournament navigations to be loaded, which both callers do with Include. Example: courts A
    /// and B, an approved tournament T and a pending tournament P give a ScopeSummary of the Arabic
    /// court prefix with "A، B", then " | ", then the Arabic tournament prefix with "T". P is left
    /// out of the summary, but its id still appears in TournamentIds.
    /// </summary>
    private static AdminUserOverviewDto MapUserOverview(
        ApplicationUser user,
        IEnumerable<CourtStaffAssignment> courtAssignments,
        IEnumerable<TournamentStaffAssignment> tournamentAssignments,
        OrganizerProfile? organizerProfile,
        PlayerProfile? playerProfile)
    {
        var courtNames = courtAssignments.Select(a => a.Court.Name).ToList();
        var tournamentNames = tournamentAssignments
            .Where(a => a.IsApproved)
            .Select(a => a.Tournament.Name)
            .ToList();

        var scopeParts = new List<string>();
        if (courtNames.Count > 0)
        {
            scopeParts.Add("ملاعب: " + string.Join("، ", courtNames));
        }

        if (tournamentNames.Count > 0)
        {
            scopeParts.Add("بطولات: " + string.Join("، ", tournamentNames));
        }

        // With no courts and no approved tournaments the summary is null rather than an empty
        // string.
        var scopeSummary = scopeParts.Count > 0 ? string.Join(" | ", scopeParts) : null;

        // FullNameAr prefers the player profile's value and falls back to the account's FullName.
        // Fields held only on a player profile are null when there is no profile, and a null Email
        // becomes an empty string.
        return new AdminUserOverviewDto
        {
            Id = user.Id,
            Email = user.Email ?? string.Empty,
            FullName = user.FullName,
            FullNameAr = playerProfile?.FullNameAr ?? user.FullName,
            FullNameEn = playerProfile?.FullNameEn,
            Role = user.Role,
            IsActive = user.IsActive,
            PendingApproval = user.PendingApproval,
            CreatedAt = user.CreatedAt,
            ScopeSummary = scopeSummary,
            Country = playerProfile?.Country,
            Ranking = playerProfile?.Ranking,
            PhoneNumber = user.PhoneNumber,
            DateOfBirth = playerProfile?.DateOfBirth,
            Gender = playerProfile?.Gender,
            AvatarUrl = playerProfile?.AvatarUrl,
            CompanyName = organizerProfile?.CompanyName,
            CourtIds = courtAssignments.Select(a => a.CourtId).ToList(),
            TournamentIds = tournamentAssignments.Select(a => a.TournamentId).ToList()
        };
    }

    /// <summary>
    /// Creates an account of any role from the admin form. Email and password may be left out:
    /// ResolveAdminIdentity then generates a guest-style address and a temporary password, returned
    /// once in TemporaryPassword. A duplicate email or phone returns the existing account's
    /// overview with a DUPLICATE_EMAIL or DUPLICATE_PHONE code and creates nothing. The identity
    /// user is created first, then the role's profile and assignment rows are staged and saved
    /// together.
    /// </summary>
    public async Task<ApiResponse<AdminUserOverviewDto>> CreateAdminUserAsync(CreateAdminUserRequest request)
    {
        // Display name priority here is FullNameAr, then FullName, then FullNameEn, then the
        // Arabic placeholder.
        var identity = ResolveAdminIdentity(request.Email, request.Password, FirstNonEmpty(request.FullNameAr, request.FullName, request.FullNameEn));
        if (identity.Error is not null)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail(identity.Error);
        }

        // A blank role defaults to User, which gets no profile or assignments below.
        var roleText = string.IsNullOrWhiteSpace(request.Role)
            ? UserRole.User.ToString()
            : request.Role.Trim();

        if (!Enum.TryParse<UserRole>(roleText, ignoreCase: true, out var role))
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("Invalid role.");
        }

        // FindByEmailAsync matches on the normalised email, so a case variant of an existing
        // address counts as a duplicate.
        var existing = await _userManager.FindByEmailAsync(identity.Email);
        if (existing is not null)
        {
            return await DuplicateUserResponseAsync(
                existing,
                "DUPLICATE_EMAIL",
                "الحساب موجود بنفس البريد. تقدر تدمج حساب ضيف/مؤقت معاه من خيار الدمج.");
        }

        var phone = string.IsNullOrWhiteSpace(request.PhoneNumber)
            ? null
            : request.PhoneNumber.Trim();
        if (phone is not null)
        {
            // Phone duplicates use an exact string match on the trimmed value.
            var existingByPhone = await _userManager.Users.FirstOrDefaultAsync(u => u.PhoneNumber == phone);
            if (existingByPhone is not null)
            {
                return await DuplicateUserResponseAsync(
                    existingByPhone,
                    "DUPLICATE_PHONE",
                    "الحساب موجود بنفس الموبايل. تقدر تدمج حساب ضيف/مؤقت معاه من خيار الدمج.");
            }
        }

        // Scope ids are validated only for the matching role and only when supplied. A CourtStaff
        // with no courts, or an Organizer with no tournaments, is accepted.
        if (role == UserRole.CourtStaff && request.CourtIds.Count > 0)
        {
            var courtsFound = await _db.Courts
                .Where(c => request.CourtIds.Contains(c.Id))
                .ToListAsync();
            if (courtsFound.Count != request.CourtIds.Count)
            {
                return ApiResponse<AdminUserOverviewDto>.Fail("One or more courts were not found.");
            }
        }

        if (role == UserRole.Organizer && request.TournamentIds.Count > 0)
        {
            var tournamentsFound = await _db.Tournaments
                .CountAsync(t => request.TournamentIds.Contains(t.Id));
            if (tournamentsFound != request.TournamentIds.Count)
            {
                return ApiResponse<AdminUserOverviewDto>.Fail("One or more tournaments were not found.");
            }
        }

        // UserName mirrors Email, PendingApproval is always false for admin-created accounts, and
        // IsActive comes from the request.
        var user = new ApplicationUser
        {
            UserName = identity.Email,
            Email = identity.Email,
            PhoneNumber = phone,
            FullName = identity.FullName,
            Role = role.ToString(),
            IsActive = request.IsActive,
            PendingApproval = false,
            CreatedAt = DateTime.UtcNow
        };

        // Identity's password and user validators run here. On failure nothing has yet been staged
        // on the context, so there is nothing to undo.
        var createResult = await _userManager.CreateAsync(user, identity.Password);
        if (!createResult.Succeeded)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail(
                "Failed to create user.",
                createResult.Errors.Select(e => e.Description));
        }

        string? scopeSummary = null;

        // Player defaults: ranking 999 when missing or not positive (0 and -3 both become 999),
        // and country "EG" when blank. The birth date is truncated to the day with its Kind set to
        // UTC.
        if (role == UserRole.Player)
        {
            _db.PlayerProfiles.Add(new PlayerProfile
            {
                Id = Guid.NewGuid(),
                UserId = user.Id,
                Ranking = request.Ranking is > 0 ? request.Ranking.Value : 999,
                Country = string.IsNullOrWhiteSpace(request.Country) ? "EG" : request.Country.Trim(),
                Gender = string.IsNullOrWhiteSpace(request.Gender) ? null : request.Gender.Trim(),
                DateOfBirth = request.DateOfBirth.HasValue
                    ? DateTime.SpecifyKind(request.DateOfBirth.Value.Date, DateTimeKind.Utc)
                    : null,
                AvatarUrl = string.IsNullOrWhiteSpace(request.AvatarUrl) ? null : request.AvatarUrl.Trim(),
                FullNameAr = string.IsNullOrWhiteSpace(request.FullNameAr)
                    ? identity.FullName
                    : request.FullNameAr.Trim(),
                FullNameEn = string.IsNullOrWhiteSpace(request.FullNameEn) ? null : request.FullNameEn.Trim(),
                CreatedAt = DateTime.UtcNow
            });
        }

        // Organizer gets a profile named after the company or the display name, and one assignment
        // per distinct tournament id. ScopeSummary is the tournament names joined with an Arabic
        // comma and no prefix.
        if (role == UserRole.Organizer)
        {
            _db.OrganizerProfiles.Add(new OrganizerProfile
            {
                Id = Guid.NewGuid(),
                UserId = user.Id,
                CompanyName = string.IsNullOrWhiteSpace(request.CompanyName)
                    ? identity.FullName
                    : request.CompanyName.Trim(),
                CreatedAt = DateTime.UtcNow
            });

            foreach (var tournamentId in request.TournamentIds.Distinct())
            {
                _db.TournamentStaffAssignments.Add(new TournamentStaffAssignment
                {
                    Id = Guid.NewGuid(),
                    UserId = user.Id,
                    TournamentId = tournamentId,
                    IsApproved = request.ApproveTournamentsImmediately,
                    ApprovedAt = request.ApproveTournamentsImmediately ? DateTime.UtcNow : null,
                    CreatedAt = DateTime.UtcNow
                });
            }

            if (request.TournamentIds.Count > 0)
            {
                var tournamentNames = await _db.Tournaments
                    .Where(t => request.TournamentIds.Contains(t.Id))
                    .Select(t => t.Name)
                    .ToListAsync();
                scopeSummary = string.Join("، ", tournamentNames);
            }
        }

        // CourtStaff gets one assignment per distinct court id, and ScopeSummary lists the court
        // names. With no courts the summary is an empty string rather than null.
        if (role == UserRole.CourtStaff)
        {
            var courtNames = new List<string>();
            foreach (var courtId in request.CourtIds.Distinct())
            {
                _db.CourtStaffAssignments.Add(new CourtStaffAssignment
                {
                    Id = Guid.NewGuid(),
                    UserId = user.Id,
                    CourtId = courtId,
                    CreatedAt = DateTime.UtcNow
                });
            }

            courtNames = await _db.Courts
                .Where(c => request.CourtIds.Contains(c.Id))
                .Select(c => c.Name)
                .ToListAsync();
            scopeSummary = string.Join("، ", courtNames);
        }

        // Profiles and assignments are committed in one save, after the identity user already
        // exists.
        await _db.SaveChangesAsync();

        // Returns a minimal DTO built here rather than through MapUserOverview, so phone, profile
        // fields and id lists are not filled. TemporaryPassword is set only when the password was
        // generated.
        return ApiResponse<AdminUserOverviewDto>.Ok(new AdminUserOverviewDto
        {
            Id = user.Id,
            Email = user.Email ?? string.Empty,
            FullName = user.FullName,
            Role = user.Role,
            IsActive = user.IsActive,
            CreatedAt = user.CreatedAt,
            ScopeSummary = scopeSummary,
            TemporaryPassword = identity.TemporaryPassword
        }, "User created.");
    }

    /// <summary>
    /// Toggles IsActive and clears PendingApproval when activating. A pending account that becomes
    /// active also gets a queued welcome message.
    /// </summary>
    public async Task<ApiResponse<AdminUserOverviewDto>> SetUserActiveAsync(
        string userId,
        bool isActive,
        string actingUserId)
    {
        if (userId == actingUserId && !isActive)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("You cannot deactivate your own account.");
        }

        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("User not found.");
        }

        // Captured before the flag is cleared, so the pending-to-active transition can still be
        // detected after the update.
        var wasPending = user.PendingApproval;
        user.IsActive = isActive;
        if (isActive)
        {
            user.PendingApproval = false;
        }

        var result = await _userManager.UpdateAsync(user);
        if (!result.Succeeded)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail(
                "Failed to update user status.",
                result.Errors.Select(e => e.Description));
        }

        // Runs only after the status is stored; reactivating an account that was already approved
        // sends nothing.
        if (isActive && wasPending)
        {
            try
            {
                await _whatsAppMarketing.QueueWelcomeMessageAsync(userId);
            }
            catch
            {
                // Welcome WhatsApp is best-effort — approving the account must not fail
            }
        }

        // Rebuilds the whole user grid to return this one user; the message reflects the requested
        // state.
        var dto = (await GetUserOverviewsAsync()).Data?.FirstOrDefault(u => u.Id == userId);
        return dto is null
            ? ApiResponse<AdminUserOverviewDto>.Fail("User not found.")
            : ApiResponse<AdminUserOverviewDto>.Ok(dto, isActive ? "User activated." : "User deactivated.");
    }

    /// <summary>
    /// Sets a new password without the old one by generating a reset token and redeeming it at
    /// once. The value is trimmed first and must be at least 4 characters; null counts as empty and
    /// fails this check. Identity's configured validators can still reject it, and their
    /// descriptions are returned.
    /// </summary>
    public async Task<ApiResponse<bool>> SetUserPasswordAsync(string userId, AdminSetUserPasswordRequest request)
    {
        var password = (request.NewPassword ?? string.Empty).Trim();
        if (password.Length < 4)
        {
            return ApiResponse<bool>.Fail("Password must be at least 4 characters.");
        }

        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return ApiResponse<bool>.Fail("User not found.");
        }

        var resetToken = await _userManager.GeneratePasswordResetTokenAsync(user);
        var result = await _userManager.ResetPasswordAsync(user, resetToken, password);
        if (!result.Succeeded)
        {
            return ApiResponse<bool>.Fail(
                "Failed to update password.",
                result.Errors.Select(e => e.Description));
        }

        return ApiResponse<bool>.Ok(true, "Password updated.");
    }

    /// <summary>
    /// Pure pass-through; the WhatsApp service handles the user lookup, the message content and its
    /// own ApiResponse.
    /// </summary>
    public async Task<ApiResponse<bool>> SendLoginCredentialsWhatsAppAsync(string userId)
    {
        return await _whatsAppMarketing.SendLoginCredentialsAsync(userId);
    }

    /// <summary>
    /// Records metadata for a file stored elsewhere. The name, URL, content type and size come
    /// straight from the request and are not checked here; the uploader id and UTC timestamp are
    /// added before the single save.
    /// </summary>
    public async Task<ApiResponse<MediaAssetDto>> UploadMediaAsync(CreateMediaAssetRequest request, string userId)
    {
        var asset = new MediaAsset
        {
            Id = Guid.NewGuid(),
            FileName = request.FileName,
            Url = request.Url,
            ContentType = request.ContentType,
            UploadedByUserId = userId,
            UploadedAt = DateTime.UtcNow,
            SizeBytes = request.SizeBytes
        };

        _db.MediaAssets.Add(asset);
        await _db.SaveChangesAsync();

        return ApiResponse<MediaAssetDto>.Ok(asset.ToDto(), "Media asset recorded.");
    }

    /// <summary>
    /// Lists media one page at a time, filtered by trash state, search term and upload date range.
    /// page is raised to at least 1 and pageSize is clamped to 1..100, so page 0 with size 500
    /// becomes page 1 of 100. Live items follow the configured display sort, while trashed items
    /// are ordered newest first by DeletedAt, then by UploadedAt.
    /// </summary>
    public async Task<ApiResponse<PagedResult<MediaAssetDto>>> GetAllMediaAsync(
        int page,
        int pageSize,
        string? search = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        bool deletedOnly = false)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);

        // deletedOnly selects exactly one side: false lists only live assets and true lists only
        // trashed ones, never both.
        IQueryable<MediaAsset> query = _db.MediaAssets.AsQueryable()
            .Where(m => m.IsDeleted == deletedOnly);

        // The term matches FileName or ContentType as a substring; case sensitivity depends on the
        // database collation.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            query = query.Where(m =>
                m.FileName.Contains(term) ||
                m.ContentType.Contains(term));
        }

        // The normalised range is applied with fromUtc inclusive and toExclusive exclusive; either
        // bound may be absent.
        var (fromUtc, toExclusive) = DateRangeFilter.Normalize(fromDate, toDate);
        if (fromUtc.HasValue)
        {
            query = query.Where(m => m.UploadedAt >= fromUtc.Value);
        }

        if (toExclusive.HasValue)
        {
            query = query.Where(m => m.UploadedAt < toExclusive.Value);
        }

        // TotalCount is taken after filtering but before paging, so it counts every matching
        // asset.
        var total = await query.CountAsync();
        var display = await _displayService.GetSettingsAsync();
        var ordered = deletedOnly
            ? query.OrderByDescending(m => m.DeletedAt).ThenByDescending(m => m.UploadedAt)
            : DisplayOrderHelper.ApplyMediaSort(query, display.MediaSortMode);

        // Paging is applied after ordering: page 3 with size 20 skips 40 rows and takes up to 20.
        var assets = await ordered
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return ApiResponse<PagedResult<MediaAssetDto>>.Ok(new PagedResult<MediaAssetDto>
        {
            Items = assets.Select(a => a.ToDto()),
            TotalCount = total,
            Page = page,
            PageSize = pageSize
        });
    }

    /// <summary>
    /// Soft delete: marks the asset, stamps DeletedAt and the acting user, and keeps the row so
    /// RestoreMediaAsync can undo it. Deleting an asset already in the trash reports success and
    /// changes nothing.
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteMediaAsync(Guid id, string actingUserId)
    {
        var asset = await _db.MediaAssets.FindAsync(id);
        if (asset is null)
        {
            return ApiResponse<bool>.Fail("Media asset not found.");
        }

        if (asset.IsDeleted)
        {
            return ApiResponse<bool>.Ok(true, "Media asset already deleted.");
        }

        asset.IsDeleted = true;
        asset.DeletedAt = DateTime.UtcNow;
        asset.DeletedByUserId = actingUserId;
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true, "Media asset moved to trash.");
    }

    /// <summary>
    /// Reverses the soft delete by clearing the flag and both audit fields. An asset that is
    /// already live is returned unchanged with success.
    /// </summary>
    public async Task<ApiResponse<MediaAssetDto>> RestoreMediaAsync(Guid id)
    {
        var asset = await _db.MediaAssets.FindAsync(id);
        if (asset is null)
        {
            return ApiResponse<MediaAssetDto>.Fail("Media asset not found.");
        }

        if (!asset.IsDeleted)
        {
            return ApiResponse<MediaAssetDto>.Ok(asset.ToDto(), "Media asset is already active.");
        }

        asset.IsDeleted = false;
        asset.DeletedAt = null;
        asset.DeletedByUserId = null;
        await _db.SaveChangesAsync();
        return ApiResponse<MediaAssetDto>.Ok(asset.ToDto(), "Media asset restored.");
    }

    /// <summary>
    /// Creates a court staff account that is active at once, with one assignment per distinct court
    /// id. An empty CourtIds is allowed and gives a staff user with no courts, but supplied ids
    /// must all exist; no phone or profile is created.
    /// </summary>
    public async Task<ApiResponse<CourtStaffUserDto>> CreateCourtStaffAsync(CreateCourtStaffRequest request)
    {
        var identity = ResolveAdminIdentity(request.Email, request.Password, request.FullName);
        if (identity.Error is not null)
        {
            return ApiResponse<CourtStaffUserDto>.Fail(identity.Error);
        }

        var existing = await _userManager.FindByEmailAsync(identity.Email);
        if (existing is not null)
        {
            return ApiResponse<CourtStaffUserDto>.Fail("Email is already registered.");
        }

        // The loaded courts serve both as the validation set and as the source of names for the
        // returned DTO.
        var courts = await _db.Courts
            .Where(c => request.CourtIds.Contains(c.Id))
            .ToListAsync();
        if (request.CourtIds.Count > 0 && courts.Count != request.CourtIds.Count)
        {
            return ApiResponse<CourtStaffUserDto>.Fail("One or more courts were not found.");
        }

        var user = new ApplicationUser
        {
            UserName = identity.Email,
            Email = identity.Email,
            FullName = identity.FullName,
            Role = UserRole.CourtStaff.ToString(),
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        var createResult = await _userManager.CreateAsync(user, identity.Password);
        if (!createResult.Succeeded)
        {
            return ApiResponse<CourtStaffUserDto>.Fail(
                "Failed to create court staff user.",
                createResult.Errors.Select(e => e.Description));
        }

        foreach (var courtId in request.CourtIds.Distinct())
        {
            _db.CourtStaffAssignments.Add(new CourtStaffAssignment
            {
                Id = Guid.NewGuid(),
                UserId = user.Id,
                CourtId = courtId,
                CreatedAt = DateTime.UtcNow
            });
        }

        await _db.SaveChangesAsync();

        // TemporaryPassword is null when the request supplied a password.
        var dto = MapCourtStaffUser(user, courts);
        dto.TemporaryPassword = identity.TemporaryPassword;

        return ApiResponse<CourtStaffUserDto>.Ok(dto, "Court staff user created.");
    }

    /// <summary>
    /// Court staff are users whose stored role is CourtStaff or who hold any court assignment, so
    /// players with court scope appear too. Assignments with their Court are loaded in one batch
    /// and grouped in memory per user.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<CourtStaffUserDto>>> GetCourtStaffUsersAsync()
    {
        var assignedUserIds = await _db.CourtStaffAssignments
            .AsNoTracking()
            .Select(a => a.UserId)
            .Distinct()
            .ToListAsync();

        var staffUsers = await _userManager.Users
            .Where(u => u.Role == nameof(UserRole.CourtStaff) || assignedUserIds.Contains(u.Id))
            .OrderBy(u => u.FullName)
            .ToListAsync();

        var userIds = staffUsers.Select(u => u.Id).ToList();
        var assignments = await _db.CourtStaffAssignments
            .Include(a => a.Court)
            .Where(a => userIds.Contains(a.UserId))
            .ToListAsync();

        var dtos = staffUsers.Select(user =>
        {
            var courts = assignments
                .Where(a => a.UserId == user.Id)
                .Select(a => a.Court)
                .ToList();

            return MapCourtStaffUser(user, courts);
        });

        return ApiResponse<IEnumerable<CourtStaffUserDto>>.Ok(dtos);
    }

    /// <summary>
    /// Replaces a staff user's court list. Eligibility uses UserRoleResolver's role set or the
    /// stored role, so players holding court scope pass too. An empty list removes every court
    /// assignment, and the stored role is never changed.
    /// </summary>
    public async Task<ApiResponse<CourtStaffUserDto>> UpdateCourtStaffCourtsAsync(
        string userId,
        UpdateCourtStaffCourtsRequest request)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return ApiResponse<CourtStaffUserDto>.Fail("Court staff user not found.");
        }

        var roles = await UserRoleResolver.ResolveAsync(_db, user);
        if (!roles.Contains(nameof(UserRole.CourtStaff)) &&
            user.Role != nameof(UserRole.CourtStaff))
        {
            return ApiResponse<CourtStaffUserDto>.Fail("Court staff user not found.");
        }

        var courts = await _db.Courts
            .Where(c => request.CourtIds.Contains(c.Id))
            .ToListAsync();

        if (request.CourtIds.Count > 0 && courts.Count != request.CourtIds.Count)
        {
            return ApiResponse<CourtStaffUserDto>.Fail("One or more courts were not found.");
        }

        var existingAssignments = await _db.CourtStaffAssignments
            .Where(a => a.UserId == userId)
            .ToListAsync();

        _db.CourtStaffAssignments.RemoveRange(existingAssignments);

        foreach (var courtId in request.CourtIds.Distinct())
        {
            _db.CourtStaffAssignments.Add(new CourtStaffAssignment
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                CourtId = courtId,
                CreatedAt = DateTime.UtcNow
            });
        }

        await _db.SaveChangesAsync();

        return ApiResponse<CourtStaffUserDto>.Ok(
            MapCourtStaffUser(user, courts),
            "Court assignments updated.");
    }

    /// <summary>
    /// Deletes an account only when its stored role is CourtStaff; players holding court scope get
    /// a not-found result. Court assignments are removed and saved first, then refresh tokens are
    /// bulk-deleted, then Identity deletes the user.
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteCourtStaffAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null || user.Role != nameof(UserRole.CourtStaff))
        {
            return ApiResponse<bool>.Fail("Court staff user not found.");
        }

        var assignments = await _db.CourtStaffAssignments
            .Where(a => a.UserId == userId)
            .ToListAsync();

        _db.CourtStaffAssignments.RemoveRange(assignments);
        await _db.SaveChangesAsync();

        // ExecuteDeleteAsync runs immediately as its own statement, independent of the tracked
        // changes saved above.
        await _db.RefreshTokens.Where(t => t.UserId == userId).ExecuteDeleteAsync();
        var result = await _userManager.DeleteAsync(user);
        return result.Succeeded
            ? ApiResponse<bool>.Ok(true, "Court staff user deleted.")
            : ApiResponse<bool>.Fail(
                "Failed to delete court staff user.",
                result.Errors.Select(e => e.Description));
    }

    /// <summary>
    /// Creates an active organizer account with an organizer profile and one assignment per
    /// distinct tournament id, each approved or pending according to ApproveImmediately. An empty
    /// TournamentIds is allowed; supplied ids must all exist and not repeat.
    /// </summary>
    public async Task<ApiResponse<TournamentOrganizerUserDto>> CreateTournamentOrganizerAsync(
        CreateTournamentOrganizerRequest request)
    {
        var identity = ResolveAdminIdentity(request.Email, request.Password, request.FullName);
        if (identity.Error is not null)
        {
            return ApiResponse<TournamentOrganizerUserDto>.Fail(identity.Error);
        }

        var existing = await _userManager.FindByEmailAsync(identity.Email);
        if (existing is not null)
        {
            return ApiResponse<TournamentOrganizerUserDto>.Fail("Email is already registered.");
        }

        var tournaments = await _db.Tournaments
            .Where(t => request.TournamentIds.Contains(t.Id))
            .ToListAsync();

        if (request.TournamentIds.Count > 0 && tournaments.Count != request.TournamentIds.Count)
        {
            return ApiResponse<TournamentOrganizerUserDto>.Fail("One or more tournaments were not found.");
        }

        var user = new ApplicationUser
        {
            UserName = identity.Email,
            Email = identity.Email,
            FullName = identity.FullName,
            Role = UserRole.Organizer.ToString(),
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        var createResult = await _userManager.CreateAsync(user, identity.Password);
        if (!createResult.Succeeded)
        {
            return ApiResponse<TournamentOrganizerUserDto>.Fail(
                "Failed to create organizer user.",
                createResult.Errors.Select(e => e.Description));
        }

        var profile = new OrganizerProfile
        {
            Id = Guid.NewGuid(),
            UserId = user.Id,
            CompanyName = string.IsNullOrWhiteSpace(request.CompanyName)
                ? identity.FullName
                : request.CompanyName.Trim(),
            CreatedAt = DateTime.UtcNow
        };
        _db.OrganizerProfiles.Add(profile);

        foreach (var tournamentId in request.TournamentIds.Distinct())
        {
            _db.TournamentStaffAssignments.Add(new TournamentStaffAssignment
            {
                Id = Guid.NewGuid(),
                UserId = user.Id,
                TournamentId = tournamentId,
                IsApproved = request.ApproveImmediately,
                ApprovedAt = request.ApproveImmediately ? DateTime.UtcNow : null,
                CreatedAt = DateTime.UtcNow
            });
        }

        await _db.SaveChangesAsync();

        // Mapping happens after the save, so the assignments and their tournament names are read
        // back from the database.
        var dto = await MapTournamentOrganizerUserAsync(user);
        dto.TemporaryPassword = identity.TemporaryPassword;

        return ApiResponse<TournamentOrganizerUserDto>.Ok(dto, "Tournament organizer created.");
    }

    /// <summary>
    /// An organizer is any user with the Organizer role, an approved tournament assignment or an
    /// organizer profile. Users with only pending assignments and no such role or profile are not
    /// listed. Each user is then mapped with two more queries, awaited one at a time because the
    /// shared context cannot run queries concurrently.
    /// </summary>
    public async Task<ApiResponse<IEnumerable<TournamentOrganizerUserDto>>> GetTournamentOrganizersAsync()
    {
        var assignedUserIds = await _db.TournamentStaffAssignments
            .AsNoTracking()
            .Where(a => a.IsApproved)
            .Select(a => a.UserId)
            .Distinct()
            .ToListAsync();

        var profileUserIds = await _db.OrganizerProfiles
            .AsNoTracking()
            .Select(p => p.UserId)
            .Distinct()
            .ToListAsync();

        var organizers = await _userManager.Users
            .Where(u => u.Role == nameof(UserRole.Organizer) ||
                        assignedUserIds.Contains(u.Id) ||
                        profileUserIds.Contains(u.Id))
            .OrderBy(u => u.FullName)
            .ToListAsync();

        var dtos = new List<TournamentOrganizerUserDto>();
        foreach (var user in organizers)
        {
            dtos.Add(await MapTournamentOrganizerUserAsync(user));
        }

        return ApiResponse<IEnumerable<TournamentOrganizerUserDto>>.Ok(dtos);
    }

    /// <summary>
    /// Replaces an organizer's tournament list. Every new row takes ApproveImmediately, so
    /// resubmitting an approved tournament with the flag false makes it pending again. An empty
    /// TournamentIds removes all assignments but keeps the profile and the role.
    /// </summary>
    public async Task<ApiResponse<TournamentOrganizerUserDto>> UpdateTournamentOrganizerAsync(
        string userId,
        UpdateTournamentOrganizerRequest request)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return ApiResponse<TournamentOrganizerUserDto>.Fail("Tournament organizer not found.");
        }

        var roles = await UserRoleResolver.ResolveAsync(_db, user);
        if (!roles.Contains(nameof(UserRole.Organizer)) &&
            user.Role != nameof(UserRole.Organizer))
        {
            return ApiResponse<TournamentOrganizerUserDto>.Fail("Tournament organizer not found.");
        }

        var tournaments = await _db.Tournaments
            .Where(t => request.TournamentIds.Contains(t.Id))
            .ToListAsync();

        if (request.TournamentIds.Count > 0 && tournaments.Count != request.TournamentIds.Count)
        {
            return ApiResponse<TournamentOrganizerUserDto>.Fail("One or more tournaments were not found.");
        }

        var existingAssignments = await _db.TournamentStaffAssignments
            .Where(a => a.UserId == userId)
            .ToListAsync();

        _db.TournamentStaffAssignments.RemoveRange(existingAssignments);

        foreach (var tournamentId in request.TournamentIds.Distinct())
        {
            _db.TournamentStaffAssignments.Add(new TournamentStaffAssignment
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                TournamentId = tournamentId,
                IsApproved = request.ApproveImmediately,
                ApprovedAt = request.ApproveImmediately ? DateTime.UtcNow : null,
                CreatedAt = DateTime.UtcNow
            });
        }

        await _db.SaveChangesAsync();
        return ApiResponse<TournamentOrganizerUserDto>.Ok(
            await MapTournamentOrganizerUserAsync(user),
            "Tournament assignments updated.");
    }

    /// <summary>
    /// Only accounts whose stored role is Organizer qualify. Assignments and the organizer profile
    /// are removed and saved before the tokens and the user are deleted.
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteTournamentOrganizerAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null || user.Role != nameof(UserRole.Organizer))
        {
            return ApiResponse<bool>.Fail("Tournament organizer not found.");
        }

        var assignments = await _db.TournamentStaffAssignments
            .Where(a => a.UserId == userId)
            .ToListAsync();
        _db.TournamentStaffAssignments.RemoveRange(assignments);

        var profile = await _db.OrganizerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
        if (profile is not null)
        {
            _db.OrganizerProfiles.Remove(profile);
        }

        await _db.SaveChangesAsync();

        await _db.RefreshTokens.Where(t => t.UserId == userId).ExecuteDeleteAsync();
        var result = await _userManager.DeleteAsync(user);
        return result.Succeeded
            ? ApiResponse<bool>.Ok(true, "Tournament organizer deleted.")
            : ApiResponse<bool>.Fail(
                "Failed to delete tournament organizer.",
                result.Errors.Select(e => e.Description));
    }

    /// <summary>
    /// Uses the shared delete cascade, but only when the stored role is exactly Player; any other
    /// role reports not found.
    /// </summary>
    public async Task<ApiResponse<bool>> DeletePlayerAsync(string userId)
    {
        return await DeleteRegisteredUserAsync(userId, UserRole.Player);
    }

    /// <summary>
    /// Rejects a registration request: only accounts still flagged PendingApproval can be removed
    /// here, whatever their role.
    /// </summary>
    public async Task<ApiResponse<bool>> DeletePendingUserAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return ApiResponse<bool>.Fail("User not found.");
        }

        if (!user.PendingApproval)
        {
            return ApiResponse<bool>.Fail("Only pending registration requests can be rejected this way.");
        }

        return await DeleteRegisteredUserAsync(userId, expectedRole: null);
    }

    /// <summary>
    /// General delete with guards beyond self-deletion: the last active admin cannot be removed,
    /// and an Organizer whose profile still owns tournaments must have them reassigned first.
    /// </summary>
    public async Task<ApiResponse<bool>> DeleteUserAsync(string userId, string actingUserId)
    {
        if (string.Equals(userId, actingUserId, StringComparison.Ordinal))
        {
            return ApiResponse<bool>.Fail("You cannot delete your own account.");
        }

        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return ApiResponse<bool>.Fail("User not found.");
        }

        if (user.Role == nameof(UserRole.Admin))
        {
            // Counts the other active admins. Example: two Admin accounts where the other one is
            // inactive gives 0, so the deletion is refused.
            var adminCount = await _userManager.Users
                .CountAsync(u => u.Role == nameof(UserRole.Admin) && u.Id != userId && u.IsActive);
            if (adminCount == 0)
            {
                return ApiResponse<bool>.Fail("Cannot delete the last active admin account.");
            }
        }

        if (user.Role == nameof(UserRole.Organizer))
        {
            var profile = await _db.OrganizerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
            // The tournament link is checked through OrganizerProfileId, and only users whose
            // stored role is Organizer get this check.
            if (profile is not null && await _db.Tournaments.AnyAsync(t => t.OrganizerProfileId == profile.Id))
            {
                return ApiResponse<bool>.Fail(
                    "Cannot delete organizer while tournaments are linked to their profile. Reassign or delete those tournaments first.");
            }
        }

        return await DeleteRegisteredUserAsync(userId, expectedRole: null);
    }

    /// <summary>
    /// Folds a source player account into a target player account and then deletes the source. Both
    /// accounts must exist, differ, be non-admin and have player profiles, and the caller cannot be
    /// the source. Blank target fields are filled from the source. Profile references move to the
    /// target profile, while user-owned rows move to the target user. One save commits the moves
    /// before the source's tokens and account are deleted.
    /// </summary>
    public async Task<ApiResponse<AdminUserOverviewDto>> MergeUsersAsync(MergeUsersRequest request, string actingUserId)
    {
        if (string.IsNullOrWhiteSpace(request.SourceUserId) || string.IsNullOrWhiteSpace(request.TargetUserId))
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("لازم تختار الحساب المصدر والحساب الهدف.");
        }
        if (string.Equals(request.SourceUserId, request.TargetUserId, StringComparison.Ordinal))
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("لا يمكن دمج الحساب مع نفسه.");
        }
        if (string.Equals(request.SourceUserId, actingUserId, StringComparison.Ordinal))
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("لا يمكن دمج حسابك الحالي كمصدر.");
        }

        var source = await _userManager.FindByIdAsync(request.SourceUserId);
        var target = await _userManager.FindByIdAsync(request.TargetUserId);
        if (source is null || target is null)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("واحد من الحسابين غير موجود.");
        }
        if (source.Role == nameof(UserRole.Admin) || target.Role == nameof(UserRole.Admin))
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("لا يمكن دمج حسابات المدراء.");
        }

        var sourceProfile = await _db.PlayerProfiles.FirstOrDefaultAsync(p => p.UserId == source.Id);
        var targetProfile = await _db.PlayerProfiles.FirstOrDefaultAsync(p => p.UserId == target.Id);
        if (sourceProfile is null)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("الحساب المصدر مفيهوش بروفايل لاعب.");
        }
        if (targetProfile is null)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail("الحساب الهدف مفيهوش بروفايل لاعب.");
        }

        // The ids are captured for the query lambdas below; the source profile itself is removed
        // at the end.
        var sourceProfileId = sourceProfile.Id;
        var targetProfileId = targetProfile.Id;

        // Each fill copies only when the target value is blank and the source has one, so existing
        // target data always wins.
        if (string.IsNullOrWhiteSpace(targetProfile.AvatarUrl) && !string.IsNullOrWhiteSpace(sourceProfile.AvatarUrl))
        {
            targetProfile.AvatarUrl = sourceProfile.AvatarUrl;
        }

        if (targetProfile.DateOfBirth is null && sourceProfile.DateOfBirth is not null)
        {
            targetProfile.DateOfBirth = sourceProfile.DateOfBirth;
        }

        if (string.IsNullOrWhiteSpace(targetProfile.Gender) && !string.IsNullOrWhiteSpace(sourceProfile.Gender))
        {
            targetProfile.Gender = sourceProfile.Gender;
        }

        if (string.IsNullOrWhiteSpace(targetProfile.Bio) && !string.IsNullOrWhiteSpace(sourceProfile.Bio))
        {
            targetProfile.Bio = sourceProfile.Bio;
        }

        if (string.IsNullOrWhiteSpace(targetProfile.FullNameEn) && !string.IsNullOrWhiteSpace(sourceProfile.FullNameEn))
        {
            targetProfile.FullNameEn = sourceProfile.FullNameEn;
        }

        if (string.IsNullOrWhiteSpace(targetProfile.FullNameAr) && !string.IsNullOrWhiteSpace(sourceProfile.FullNameAr))
        {
            targetProfile.FullNameAr = sourceProfile.FullNameAr;
        }

        // The phone copied onto the target user is persisted by the UserManager.UpdateAsync call
        // after the save.
        if (string.IsNullOrWhiteSpace(target.PhoneNumber) && !string.IsNullOrWhiteSpace(source.PhoneNumber))
        {
            target.PhoneNumber = source.PhoneNumber;
        }

        // When both profiles played the same match, the source's row is dropped rather than moved,
        // so the target appears once per match. Example: source in M1 and M2, target in M2; the M1
        // row is repointed and the source's M2 row is removed.
        var sourceMatchPlayers = await _db.MatchPlayers
            .Where(mp => mp.PlayerProfileId == sourceProfileId)
            .ToListAsync();
        var targetMatchIds = (await _db.MatchPlayers
            .Where(mp => mp.PlayerProfileId == targetProfileId)
            .Select(mp => mp.MatchId)
            .ToListAsync())
            .ToHashSet();

        foreach (var mp in sourceMatchPlayers)
        {
            if (targetMatchIds.Contains(mp.MatchId))
            {
                _db.MatchPlayers.Remove(mp);
            }
            else
            {
                mp.PlayerProfileId = targetProfileId;
            }
        }

        // Wins recorded for the source profile are credited to the target profile, with no
        // deduplication.
        foreach (var result in await _db.MatchResults.Where(r => r.WinnerPlayerProfileId == sourceProfileId).ToListAsync())
        {
            result.WinnerPlayerProfileId = targetProfileId;
        }

        foreach (var prediction in await _db.Predictions.Where(p => p.PredictedWinnerPlayerProfileId == sourceProfileId).ToListAsync())
        {
            prediction.PredictedWinnerPlayerProfileId = targetProfileId;
        }

        // For each source row, a separate query checks whether the target already sits in the same
        // prediction entry. If it does the source row is removed, otherwise it is repointed.
        var sourcePredEntries = await _db.TournamentPredictionEntryPlayers
            .Where(p => p.PlayerProfileId == sourceProfileId)
            .ToListAsync();
        foreach (var entry in sourcePredEntries)
        {
            var clash = await _db.TournamentPredictionEntryPlayers.AnyAsync(
                x => x.EntryId == entry.EntryId && x.PlayerProfileId == targetProfileId);
            if (clash)
            {
                _db.TournamentPredictionEntryPlayers.Remove(entry);
            }
            else
            {
                entry.PlayerProfileId = targetProfileId;
            }
        }

        foreach (var tournament in await _db.Tournaments.Where(t => t.PredictionChampionPlayerProfileId == sourceProfileId).ToListAsync())
        {
            tournament.PredictionChampionPlayerProfileId = targetProfileId;
        }

        // Favorites are matched on EntityType and EntityId joined as "type:id" and compared
        // case-insensitively. A favorite the target already has is dropped rather than moved.
        var sourceFavs = await _db.UserFavorites.Where(f => f.UserId == source.Id).ToListAsync();
        var targetFavKeys = (await _db.UserFavorites
            .Where(f => f.UserId == target.Id)
            .Select(f => f.EntityType + ":" + f.EntityId)
            .ToListAsync())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var fav in sourceFavs)
        {
            var key = fav.EntityType + ":" + fav.EntityId;
            if (targetFavKeys.Contains(key))
            {
                _db.UserFavorites.Remove(fav);
            }
            else
            {
                fav.UserId = target.Id;
            }
        }

        // Bookings, the user's predictions and notifications move unconditionally, with no
        // duplicate check.
        foreach (var booking in await _db.Bookings.Where(b => b.UserId == source.Id).ToListAsync())
        {
            booking.UserId = target.Id;
        }

        foreach (var prediction in await _db.Predictions.Where(p => p.UserId == source.Id).ToListAsync())
        {
            prediction.UserId = target.Id;
        }

        foreach (var notification in await _db.Notifications.Where(n => n.UserId == source.Id).ToListAsync())
        {
            notification.UserId = target.Id;
        }

        // A source subscription to a tournament the target already follows is removed; the others
        // move to the target.
        var sourceSubs = await _db.TournamentSubscriptions.Where(s => s.UserId == source.Id).ToListAsync();
        var targetSubTournamentIds = (await _db.TournamentSubscriptions
            .Where(s => s.UserId == target.Id)
            .Select(s => s.TournamentId)
            .ToListAsync())
            .ToHashSet();
        foreach (var sub in sourceSubs)
        {
            if (targetSubTournamentIds.Contains(sub.TournamentId))
            {
                _db.TournamentSubscriptions.Remove(sub);
            }
            else
            {
                sub.UserId = target.Id;
            }
        }

        // Removing the source profile in the same save means none of the rows repointed above
        // still refer to it once it is gone.
        _db.PlayerProfiles.Remove(sourceProfile);
        await _db.SaveChangesAsync();
        // Persists the phone number that may have been copied onto the target account.
        await _userManager.UpdateAsync(target);

        await _db.RefreshTokens.Where(t => t.UserId == source.Id).ExecuteDeleteAsync();
        // A failure here is reported after the data has already moved; the message says so, and
        // the source account remains without a player profile.
        var deleteSource = await _userManager.DeleteAsync(source);
        if (!deleteSource.Succeeded)
        {
            return ApiResponse<AdminUserOverviewDto>.Fail(
                "تم نقل البيانات لكن فشل حذف الحساب المصدر.",
                deleteSource.Errors.Select(e => e.Description));
        }

        // Reloads the target through LoadUserOverviewAsync, which throws if the account has
        // disappeared.
        return ApiResponse<AdminUserOverviewDto>.Ok(
            await LoadUserOverviewAsync(target.Id),
            "تم دمج الحسابين بنجاح.");
    }

    /// <summary>
    /// Builds a failed response that still carries the existing account's overview in Data and the
    /// machine-readable code in Errors. The caller thus gets the existing account alongside the
    /// code, not just a message.
    /// </summary>
    private async Task<ApiResponse<AdminUserOverviewDto>> DuplicateUserResponseAsync(
        ApplicationUser existing,
        string code,
        string message)
    {
        var overview = await LoadUserOverviewAsync(existing.Id);
        return new ApiResponse<AdminUserOverviewDto>
        {
            Success = false,
            Message = message,
            Data = overview,
            Errors = new[] { code }
        };
    }

    /// <summary>
    /// Single-user version of GetUserOverviewsAsync: the same four lookups filtered by one id,
    /// mapped by MapUserOverview. It throws InvalidOperationException when the user is missing;
    /// both callers pass ids they have just loaded.
    /// </summary>
    private async Task<AdminUserOverviewDto> LoadUserOverviewAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId)
                   ?? throw new InvalidOperationException("User not found.");

        var courts = await _db.CourtStaffAssignments
            .Include(a => a.Court)
            .Where(a => a.UserId == userId)
            .ToListAsync();

        var tournaments = await _db.TournamentStaffAssignments
            .Include(a => a.Tournament)
            .Where(a => a.UserId == userId)
            .ToListAsync();

        var organizer = await _db.OrganizerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
        var player = await _db.PlayerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);

        return MapUserOverview(user, courts, tournaments, organizer, player);
    }

    /// <summary>
    /// Shared hard-delete cascade; when expectedRole is set, a user whose stored role differs is
    /// reported as not found. It removes the user's favorites, bookings, own predictions,
    /// notifications, queued WhatsApp messages, staff assignments and role requests. It also
    /// removes the player profile with its match rows and the predictions naming it as winner, plus
    /// any organizer profile. One save commits this, then the tokens are bulk-deleted and Identity
    /// deletes the account.
    /// </summary>
    private async Task<ApiResponse<bool>> DeleteRegisteredUserAsync(string userId, UserRole? expectedRole)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
        {
            return ApiResponse<bool>.Fail("User not found.");
        }

        // ToString on the nullable enum gives the member name, such as "Player", which matches how
        // roles are stored.
        if (expectedRole is not null && user.Role != expectedRole.ToString())
        {
            return ApiResponse<bool>.Fail("User not found.");
        }

        var favorites = await _db.UserFavorites.Where(f => f.UserId == userId).ToListAsync();
        if (favorites.Count > 0)
        {
            _db.UserFavorites.RemoveRange(favorites);
        }

        var bookings = await _db.Bookings.Where(b => b.UserId == userId).ToListAsync();
        if (bookings.Count > 0)
        {
            _db.Bookings.RemoveRange(bookings);
        }

        var predictions = await _db.Predictions.Where(p => p.UserId == userId).ToListAsync();
        if (predictions.Count > 0)
        {
            _db.Predictions.RemoveRange(predictions);
        }

        var notifications = await _db.Notifications.Where(n => n.UserId == userId).ToListAsync();
        if (notifications.Count > 0)
        {
            _db.Notifications.RemoveRange(notifications);
        }

        var outboundMessages = await _db.WhatsAppOutboundMessages
            .Where(m => m.UserId == userId)
            .ToListAsync();
        if (outboundMessages.Count > 0)
        {
            _db.WhatsAppOutboundMessages.RemoveRange(outboundMessages);
        }

        var outboundAudit = await _db.OutboundMessageLogs
            .Where(l => l.UserId == userId)
            .ToListAsync();
        // Outbound message logs are kept with UserId cleared rather than deleted.
        foreach (var log in outboundAudit)
        {
            log.UserId = null;
        }

        var courtAssignments = await _db.CourtStaffAssignments
            .Where(a => a.UserId == userId)
            .ToListAsync();
        if (courtAssignments.Count > 0)
        {
            _db.CourtStaffAssignments.RemoveRange(courtAssignments);
        }

        var tournamentAssignments = await _db.TournamentStaffAssignments
            .Where(a => a.UserId == userId)
            .ToListAsync();
        if (tournamentAssignments.Count > 0)
        {
            _db.TournamentStaffAssignments.RemoveRange(tournamentAssignments);
        }

        var roleRequests = await _db.StaffRoleRequests
            .Where(r => r.UserId == userId)
            .ToListAsync();
        if (roleRequests.Count > 0)
        {
            _db.StaffRoleRequests.RemoveRange(roleRequests);
        }

        // Rows linked to the profile are removed before the profile itself is marked for removal.
        var playerProfile = await _db.PlayerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
        if (playerProfile is not null)
        {
            var matchPlayers = await _db.MatchPlayers
                .Where(mp => mp.PlayerProfileId == playerProfile.Id)
                .ToListAsync();
            if (matchPlayers.Count > 0)
            {
                _db.MatchPlayers.RemoveRange(matchPlayers);
            }

            var predictionsForProfile = await _db.Predictions
                .Where(p => p.PredictedWinnerPlayerProfileId == playerProfile.Id)
                .ToListAsync();
            if (predictionsForProfile.Count > 0)
            {
                _db.Predictions.RemoveRange(predictionsForProfile);
            }

            _db.PlayerProfiles.Remove(playerProfile);
        }

        var organizerProfile = await _db.OrganizerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
        if (organizerProfile is not null)
        {
            _db.OrganizerProfiles.Remove(organizerProfile);
        }

        // The context changes are saved before Identity deletes the user, so the dependent rows
        // are gone first.
        await _db.SaveChangesAsync();

        await _db.RefreshTokens.Where(t => t.UserId == userId).ExecuteDeleteAsync();
        var result = await _userManager.DeleteAsync(user);
        return result.Succeeded
            ? ApiResponse<bool>.Ok(true, "User deleted.")
            : ApiResponse<bool>.Fail(
                "Failed to delete user.",
                result.Errors.Select(e => e.Description));
    }

    /// <summary>
    /// Reads the organizer profile and all of the user's tournament assignments, approved or not,
    /// ordered by tournament name. CompanyName is null when there is no profile, and each call
    /// makes two queries.
    /// </summary>
    private async Task<TournamentOrganizerUserDto> MapTournamentOrganizerUserAsync(ApplicationUser user)
    {
        var profile = await _db.OrganizerProfiles.FirstOrDefaultAsync(p => p.UserId == user.Id);
        var assignments = await _db.TournamentStaffAssignments
            .Include(a => a.Tournament)
            .Where(a => a.UserId == user.Id)
            .OrderBy(a => a.Tournament.Name)
            .ToListAsync();

        return new TournamentOrganizerUserDto
        {
            Id = user.Id,
            Email = user.Email ?? string.Empty,
            FullName = user.FullName,
            CompanyName = profile?.CompanyName,
            Assignments = assignments.Select(a => new TournamentOrganizerAssignmentDto
            {
                TournamentId = a.TournamentId,
                TournamentName = a.Tournament.Name,
                IsApproved = a.IsApproved
            })
        };
    }

    /// <summary>
    /// Ids and names are both projected from the same court sequence, and Select is deferred, so
    /// both are produced when the DTO is enumerated.
    /// </summary>
    private static CourtStaffUserDto MapCourtStaffUser(ApplicationUser user, IEnumerable<Court> courts)
    {
        return new CourtStaffUserDto
        {
            Id = user.Id,
            Email = user.Email ?? string.Empty,
            FullName = user.FullName,
            CourtIds = courts.Select(c => c.Id),
            CourtNames = courts.Select(c => c.Name)
        };
    }

    /// <summary>
    /// Player version of scope editing. Court assignments are replaced by the requested ids, so an
    /// empty list clears them, and all tournament assignments are removed. Tournament rows are
    /// re-added only when ids are given, after an organizer profile is ensured, named from
    /// CompanyName, else the user's FullName, else "Organizer". The stored role stays Player.
    /// </summary>
    private async Task SyncStaffScopesForPlayerAsync(string userId, UpdateAdminUserRequest request)
    {
        var existingCourts = await _db.CourtStaffAssignments
            .Where(a => a.UserId == userId)
            .ToListAsync();
        if (existingCourts.Count > 0)
        {
            _db.CourtStaffAssignments.RemoveRange(existingCourts);
        }

        foreach (var courtId in request.CourtIds.Distinct())
        {
            _db.CourtStaffAssignments.Add(new CourtStaffAssignment
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                CourtId = courtId,
                CreatedAt = DateTime.UtcNow
            });
        }

        var existingTournaments = await _db.TournamentStaffAssignments
            .Where(a => a.UserId == userId)
            .ToListAsync();
        if (existingTournaments.Count > 0)
        {
            _db.TournamentStaffAssignments.RemoveRange(existingTournaments);
        }

        if (request.TournamentIds.Count > 0)
        {
            var profile = await _db.OrganizerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
            if (profile is null)
            {
                profile = new OrganizerProfile
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    CompanyName = string.IsNullOrWhiteSpace(request.CompanyName)
                        ? (await _userManager.FindByIdAsync(userId))?.FullName ?? "Organizer"
                        : request.CompanyName.Trim(),
                    CreatedAt = DateTime.UtcNow
                };
                _db.OrganizerProfiles.Add(profile);
            }
            else if (!string.IsNullOrWhiteSpace(request.CompanyName))
            {
                profile.CompanyName = request.CompanyName.Trim();
            }

            foreach (var tournamentId in request.TournamentIds.Distinct())
            {
                _db.TournamentStaffAssignments.Add(new TournamentStaffAssignment
                {
                    Id = Guid.NewGuid(),
                    UserId = userId,
                    TournamentId = tournamentId,
                    IsApproved = request.ApproveTournamentsImmediately,
                    ApprovedAt = request.ApproveTournamentsImmediately ? DateTime.UtcNow : null,
                    CreatedAt = DateTime.UtcNow
                });
            }
        }
    }

    /// <summary>
    /// Writes player fields onto the user's profile. A missing profile is created with ranking 999
    /// and country "EG" when createIfMissing is true; otherwise nothing is written. Names are
    /// always overwritten, Country and Ranking change only when supplied, and Gender, DateOfBirth
    /// and AvatarUrl are overwritten every time, so leaving them blank clears them.
    /// </summary>
    private async Task UpsertPlayerDetailsAsync(
        string userId,
        UpdateAdminUserRequest request,
        string nameAr,
        string? nameEn,
        bool createIfMissing)
    {
        var profile = await _db.PlayerProfiles.FirstOrDefaultAsync(p => p.UserId == userId);
        if (profile is null)
        {
            if (!createIfMissing)
            {
                return;
            }

            profile = new PlayerProfile
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                Ranking = 999,
                Country = "EG",
                CreatedAt = DateTime.UtcNow
            };
            _db.PlayerProfiles.Add(profile);
        }

        profile.FullNameAr = nameAr;
        profile.FullNameEn = nameEn;

        if (!string.IsNullOrWhiteSpace(request.Country))
        {
            profile.Country = request.Country.Trim();
        }

        // Ranking must be positive to apply; 0 or a negative value keeps the current ranking.
        if (request.Ranking is > 0)
        {
            profile.Ranking = request.Ranking.Value;
        }

        profile.Gender = string.IsNullOrWhiteSpace(request.Gender) ? null : request.Gender.Trim();
        // The time part is dropped and the Kind set to UTC without shifting, so 1990-05-04 13:00
        // becomes 1990-05-04 00:00 UTC.
        profile.DateOfBirth = request.DateOfBirth.HasValue
            ? DateTime.SpecifyKind(request.DateOfBirth.Value.Date, DateTimeKind.Utc)
            : null;
        profile.AvatarUrl = string.IsNullOrWhiteSpace(request.AvatarUrl) ? null : request.AvatarUrl.Trim();
    }

    /// <summary>
    /// True when any field that only a player profile stores was supplied; Country and Ranking are
    /// not counted.
    /// </summary>
    private static bool HasPersonalDetails(UpdateAdminUserRequest request, string? nameEn) =>
        !string.IsNullOrWhiteSpace(nameEn) ||
        !string.IsNullOrWhiteSpace(request.Gender) ||
        request.DateOfBirth.HasValue ||
        !string.IsNullOrWhiteSpace(request.AvatarUrl);

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or a fixed Arabic
    /// placeholder if none qualifies. Example: (null, "  ", " Name ") gives "Name".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "مستخدم";

    /// <summary>
    /// Normalises admin-entered credentials. A blank email becomes a unique generated address under
    /// a fixed guest domain, and a blank password becomes a generated one returned as
    /// TemporaryPassword. Only supplied values are validated: the email with EmailAddressAttribute
    /// and the password by a trimmed length of at least 4. A blank fullName becomes the Arabic
    /// placeholder.
    /// </summary>
    private static ResolvedAdminIdentity ResolveAdminIdentity(string? email, string? password, string fullName)
    {
        var hasEmail = !string.IsNullOrWhiteSpace(email);
        var hasPassword = !string.IsNullOrWhiteSpace(password);

        var resolvedEmail = hasEmail
            ? email!.Trim()
            : $"user-{Guid.NewGuid():N}@guest.welmera.local";
        // Generated password: "Tm" plus the GUID's 32 lowercase hex digits is cut to 10
        // characters, then "a1" is appended. That gives 12 characters in all, including an
        // upper-case letter, lower-case letters and a digit.
        var resolvedPassword = hasPassword
            ? password!.Trim()
            : $"Tm{Guid.NewGuid():N}"[..10] + "a1";

        if (hasEmail && !new EmailAddressAttribute().IsValid(resolvedEmail))
        {
            return ResolvedAdminIdentity.Invalid("Invalid email.");
        }

        if (hasPassword && resolvedPassword.Length < 4)
        {
            return ResolvedAdminIdentity.Invalid("Password must be at least 4 characters.");
        }

        return new ResolvedAdminIdentity(
            resolvedEmail,
            resolvedPassword,
            string.IsNullOrWhiteSpace(fullName) ? "مستخدم" : fullName.Trim(),
            hasPassword ? null : resolvedPassword,
            null);
    }

    /// <summary>
    /// Result of ResolveAdminIdentity: either the resolved values with Error null, or Invalid with
    /// only Error set. Callers check Error before reading any other field.
    /// </summary>
    private sealed record ResolvedAdminIdentity(
        string Email,
        string Password,
        string FullName,
        string? TemporaryPassword,
        string? Error)
    {
        /// <summary>
        /// Empty strings fill the required members; they are never read, because Error is set.
        /// </summary>
        public static ResolvedAdminIdentity Invalid(string error) => new(string.Empty, string.Empty, string.Empty, null, error);
    }
}
