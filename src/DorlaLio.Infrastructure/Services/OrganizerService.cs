/*
 * Reads, creates and updates organizer profiles keyed by a user id, using AppDbContext for the
 * profile rows and the Identity UserManager only to look up the owner's full name for the returned
 * DTO. Each method does its own existence or ownership check first and returns a failed
 * ApiResponse instead of throwing.
 */
using Microsoft.AspNetCore.Identity;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Organizers;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Mapping;
using Microsoft.EntityFrameworkCore;

namespace DorlaLio.Infrastructure.Services;

    public class OrganizerService : IOrganizerService
    {
        private readonly AppDbContext _db;
        private readonly UserManager<ApplicationUser> _userManager;

        public OrganizerService(AppDbContext db, UserManager<ApplicationUser> userManager) {
            _db = db;
            _userManager = userManager;
        }

        public async Task<ApiResponse<OrganizerProfileDto>> GetProfileByUserIdAsync(string userId) {
            // Lookup is by owning user, not by profile id. The user's name is fetched only after a
            // profile is found.
            var profile = await _db.OrganizerProfiles.FirstOrDefaultAsync(o => o.UserId == userId);
            if (profile == null)
            {
                return ApiResponse<OrganizerProfileDto>.Fail("Organizer profile not found.");
            }
            var user = await _userManager.FindByIdAsync(userId);
            // If UserManager finds no user, the DTO gets a null full name rather than a failure.
            return ApiResponse<OrganizerProfileDto>.Ok(profile.ToDto(user?.FullName));
        }

        public async Task<ApiResponse<OrganizerProfileDto>> CreateProfileAsync(CreateOrganizerProfileRequest request, string userId) {
            // Rejects a second profile for the same user. The check and the insert are separate
            // database calls.
            var exists = await _db.OrganizerProfiles.AnyAsync(o => o.UserId == userId);
            if (exists)
            {
                return ApiResponse<OrganizerProfileDto>.Fail("Organizer profile already exists.");
            }
            var profile = new OrganizerProfile
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                CompanyName = request.CompanyName,
                Bio = request.Bio,
                Website = request.Website,
                LogoUrl = request.LogoUrl,
                CreatedAt = DateTime.UtcNow
            };
            _db.OrganizerProfiles.Add(profile);
            await _db.SaveChangesAsync();
            // The name lookup runs after the save, so a missing user still leaves the profile
            // stored and reported as created.
            var user = await _userManager.FindByIdAsync(userId);
            return ApiResponse<OrganizerProfileDto>.Ok(profile.ToDto(user?.FullName), "Organizer profile created.");
        }

        public async Task<ApiResponse<OrganizerProfileDto>> UpdateProfileAsync(Guid id, UpdateOrganizerProfileRequest request, string userId) {
            var profile = await _db.OrganizerProfiles.FindAsync(id);
            if (profile == null)
            {
                return ApiResponse<OrganizerProfileDto>.Fail("Organizer profile not found.");
            }
            if (profile.UserId != userId)
            {
                return ApiResponse<OrganizerProfileDto>.Fail("Access denied.");
            }
            // Every editable field is overwritten with the request value as given, so a null or
            // empty value in the request replaces the stored one. CreatedAt and UserId are left
            // unchanged.
            profile.CompanyName = request.CompanyName;
            profile.Bio = request.Bio;
            profile.Website = request.Website;
            profile.LogoUrl = request.LogoUrl;
            await _db.SaveChangesAsync();
            var user = await _userManager.FindByIdAsync(userId);
            return ApiResponse<OrganizerProfileDto>.Ok(profile.ToDto(user?.FullName), "Organizer profile updated.");
        }

}
