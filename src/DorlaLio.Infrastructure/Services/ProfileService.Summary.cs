using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Profile;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

public partial class ProfileService
{
    /// <summary>
    /// A missing user fails the call. A missing player or organizer profile only yields null in the
    /// summary.
    /// </summary>
    public async Task<ApiResponse<UserProfileSummaryDto>> GetSummaryAsync(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user == null)
            return ApiResponse<UserProfileSummaryDto>.Fail("User not found.");

        var player = await _playerService.GetPlayerByUserIdAsync(userId);
        var organizer = await _db.OrganizerProfiles.AsNoTracking().FirstOrDefaultAsync(o => o.UserId == userId);

        return ApiResponse<UserProfileSummaryDto>.Ok(new UserProfileSummaryDto
        {
            User = user.ToDto(await UserRoleResolver.ResolveAsync(_db, user)),
            PlayerProfile = player.Success ? player.Data : null,
            OrganizerProfile = organizer?.ToDto(user.FullName),
            FollowingCount = await _db.UserFavorites.CountAsync(f => f.UserId == userId),
            UnreadNotificationCount = await _db.Notifications.CountAsync(n => n.UserId == userId && !n.IsRead)
        });
    }
}
