/*
 * Keeps each user's follows of tournaments and player profiles as UserFavorite rows keyed by user,
 * entity type and entity id. Following first confirms the target exists and is not already
 * followed, then inserts and saves at once. Unfollowing deletes the matching row. Listing and
 * following both go through MapFollowAsync, which loads the followed entity to build a display DTO
 * and returns null when that entity is gone. Every outcome is wrapped in an ApiResponse instead of
 * being thrown.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Profile;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Domain.Enums;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;

namespace DorlaLio.Infrastructure.Services;

public class UserFollowService : IUserFollowService
{
    private readonly AppDbContext _db;
    private readonly UserManager<ApplicationUser> _userManager;

    public UserFollowService(AppDbContext db, UserManager<ApplicationUser> userManager)
    {
        _db = db;
        _userManager = userManager;
    }

    public async Task<ApiResponse<IEnumerable<UserFollowDto>>> GetUserFollowsAsync(string userId)
    {
        // Rows come newest first and are mapped one by one, so N follows cost N entity lookups,
        // and each player also costs a user lookup. Rows whose tournament or player no longer
        // exists map to null and are dropped, so the list can be shorter than the stored rows.
        var favorites = await _db.UserFavorites
            .Where(f => f.UserId == userId)
            .OrderByDescending(f => f.CreatedAt)
            .ToListAsync();

        var result = new List<UserFollowDto>();
        foreach (var fav in favorites)
        {
            var dto = await MapFollowAsync(fav);
            if (dto is not null) result.Add(dto);
        }

        return ApiResponse<IEnumerable<UserFollowDto>>.Ok(result);
    }

    public async Task<ApiResponse<UserFollowDto>> FollowAsync(string userId, FollowRequest request)
    {
        // Any entity type other than Tournament or Player fails this check too, giving the same
        // "Item not found." reply.
        if (!await EntityExistsAsync(request.EntityType, request.EntityId))
            return ApiResponse<UserFollowDto>.Fail("Item not found.");

        // The duplicate check uses the same user, type and id triple that UnfollowAsync and
        // IsFollowingAsync match on.
        var exists = await _db.UserFavorites.AnyAsync(f =>
            f.UserId == userId && f.EntityType == request.EntityType && f.EntityId == request.EntityId);
        if (exists)
            return ApiResponse<UserFollowDto>.Fail("Already following this item.");

        var favorite = new UserFavorite
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            EntityType = request.EntityType,
            EntityId = request.EntityId,
            CreatedAt = DateTime.UtcNow
        };
        _db.UserFavorites.Add(favorite);
        await _db.SaveChangesAsync();

        var dto = await MapFollowAsync(favorite);
        // The null-forgiving operator relies on the existence check above having found the entity.
        return ApiResponse<UserFollowDto>.Ok(dto!, "Followed successfully.");
    }

    public async Task<ApiResponse<bool>> UnfollowAsync(string userId, FavoriteEntityType entityType, Guid entityId)
    {
        var favorite = await _db.UserFavorites.FirstOrDefaultAsync(f =>
            f.UserId == userId && f.EntityType == entityType && f.EntityId == entityId);
        // A missing follow is reported as a failure, not treated as a successful no-op.
        if (favorite is null)
            return ApiResponse<bool>.Fail("Follow not found.");

        _db.UserFavorites.Remove(favorite);
        await _db.SaveChangesAsync();
        return ApiResponse<bool>.Ok(true, "Unfollowed successfully.");
    }

    public async Task<ApiResponse<bool>> IsFollowingAsync(string userId, FavoriteEntityType entityType, Guid entityId)
    {
        var following = await _db.UserFavorites.AnyAsync(f =>
            f.UserId == userId && f.EntityType == entityType && f.EntityId == entityId);
        // Always succeeds; a false value only means no matching row exists.
        return ApiResponse<bool>.Ok(following);
    }

    /// <summary>
    /// Only Tournament and Player have tables behind them here; the default arm makes every other
    /// type count as missing.
    /// </summary>
    private async Task<bool> EntityExistsAsync(FavoriteEntityType type, Guid entityId) => type switch
    {
        FavoriteEntityType.Tournament => await _db.Tournaments.AnyAsync(t => t.Id == entityId),
        FavoriteEntityType.Player => await _db.PlayerProfiles.AnyAsync(p => p.Id == entityId),
        _ => false
    };

    /// <summary>
    /// Any type other than Tournament falls through to the player branch, so callers must pass only
    /// the two supported types.
    /// </summary>
    private async Task<UserFollowDto?> MapFollowAsync(UserFavorite fav)
    {
        if (fav.EntityType == FavoriteEntityType.Tournament)
        {
            var t = await _db.Tournaments.FindAsync(fav.EntityId);
            if (t is null) return null;
            return new UserFollowDto
            {
                Id = fav.Id,
                EntityType = fav.EntityType,
                EntityId = fav.EntityId,
                Title = t.Name,
                Subtitle = t.Location,
                ImageUrl = t.ImageUrl,
                CreatedAt = fav.CreatedAt
            };
        }

        var player = await _db.PlayerProfiles.FindAsync(fav.EntityId);
        if (player is null) return null;
        var user = await _userManager.FindByIdAsync(player.UserId);
        // The title falls back in order: Arabic name, English name, the linked account's FullName,
        // then a fixed literal. For example, a blank FullNameAr and a FullNameEn of "Sam" give
        // "Sam". The account lookup can return null, and that also leads to the literal.
        var title = !string.IsNullOrWhiteSpace(player.FullNameAr) ? player.FullNameAr
            : !string.IsNullOrWhiteSpace(player.FullNameEn) ? player.FullNameEn
            : user?.FullName ?? "لاعب";

        return new UserFollowDto
        {
            Id = fav.Id,
            EntityType = fav.EntityType,
            EntityId = fav.EntityId,
            Title = title,
            Subtitle = player.Country,
            ImageUrl = player.AvatarUrl,
            CreatedAt = fav.CreatedAt
        };
    }
}
