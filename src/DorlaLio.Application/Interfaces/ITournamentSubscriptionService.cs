/*
 * Tracks sign-ups to tournaments and the age categories they fall under. A user subscribes,
 * unsubscribes and lists the tournament ids they are subscribed to. Calls that act on other
 * people's entries, such as removing an event subscriber, changing payment status, merging a guest
 * partner or editing age categories, take the acting user's id and role.
 */
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Tournaments;

namespace DorlaLio.Application.Interfaces;

public interface ITournamentSubscriptionService
{
    Task<ApiResponse<IEnumerable<Guid>>> GetMyTournamentIdsAsync(string userId);
    Task<ApiResponse<IEnumerable<TournamentSubscriberDto>>> GetSubscribersAsync(Guid tournamentId, Guid? ageCategoryId = null);
    Task<ApiResponse<TournamentSubscriptionResultDto>> SubscribeAsync(Guid tournamentId, string userId, SubscribeToTournamentRequest request);
    Task<ApiResponse<TournamentSubscriptionResultDto>> UnsubscribeAsync(Guid tournamentId, string userId);
    Task<ApiResponse<bool>> RemoveEventSubscriberAsync(Guid tournamentId, Guid eventId, Guid playerProfileId, string actorUserId, string actorRole);
    /// <summary>
    /// Payment status arrives as a plain string, and the call returns a list of subscribers rather
    /// than a single one.
    /// </summary>
    Task<ApiResponse<IEnumerable<TournamentSubscriberDto>>> UpdatePaymentStatusAsync(Guid tournamentId, string subscriberUserId, string status, string actorUserId, string actorRole);
    /// <summary>
    /// Merge target search needs only a search term and the caller's role, with no tournament id.
    /// </summary>
    Task<ApiResponse<IEnumerable<MergeTargetDto>>> SearchMergeTargetsAsync(string? search, string userRole);
    Task<ApiResponse<bool>> MergeGuestPartnerAsync(Guid tournamentId, MergeGuestPartnerRequest request, string actorUserId, string actorRole);
    Task<ApiResponse<IEnumerable<TournamentAgeCategoryDto>>> GetAgeCategoriesAsync(Guid tournamentId, string? userId = null);
    Task<ApiResponse<TournamentAgeCategoryDto>> CreateAgeCategoryAsync(Guid tournamentId, UpsertTournamentAgeCategoryRequest request, string userId, string userRole);
    Task<ApiResponse<TournamentAgeCategoryDto>> UpdateAgeCategoryAsync(Guid tournamentId, Guid categoryId, UpsertTournamentAgeCategoryRequest request, string userId, string userRole);
    Task<ApiResponse<bool>> DeleteAgeCategoryAsync(Guid tournamentId, Guid categoryId, string userId, string userRole);
    Task<ApiResponse<IEnumerable<TournamentAgeCategoryDto>>> SeedDefaultAgeCategoriesAsync(Guid tournamentId, string userId, string userRole);
}
