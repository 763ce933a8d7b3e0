/*
 * Lets a user follow, unfollow and check whether they follow an entity, named by a
 * FavoriteEntityType and Guid pair, and list everything that user follows.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Profile;
using DorlaLio.Domain.Enums;

namespace DorlaLio.Application.Interfaces;

public interface IUserFollowService
{
    Task<ApiResponse<IEnumerable<UserFollowDto>>> GetUserFollowsAsync(string userId);
    Task<ApiResponse<UserFollowDto>> FollowAsync(string userId, FollowRequest request);
    Task<ApiResponse<bool>> UnfollowAsync(string userId, FavoriteEntityType entityType, Guid entityId);
    Task<ApiResponse<bool>> IsFollowingAsync(string userId, FavoriteEntityType entityType, Guid entityId);
}
