/*
 * Stores and reads per-user notifications through the shared AppDbContext and wraps every outcome
 * in an ApiResponse instead of throwing. Reads filter by user and return the newest first, single
 * and bulk read-marking change the tracked entities and save once, and creation either inserts one
 * row for a given user or one row per registered user in a single save.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using DorlaLio.Application.Common;
using DorlaLio.Application.DTOs.Notifications;
using DorlaLio.Application.Interfaces;
using DorlaLio.Domain.Entities;
using DorlaLio.Infrastructure.Data;
using DorlaLio.Infrastructure.Identity;
using DorlaLio.Infrastructure.Mapping;

namespace DorlaLio.Infrastructure.Services;

    public class NotificationService : INotificationService
    {
        private readonly AppDbContext _db;

        public NotificationService(AppDbContext db) {
            _db = db;
        }

        /// <summary>
        /// Passing unreadOnly as true adds a second filter on top of the user filter. Sorting
        /// happens in the query, so the DTO projection keeps newest-first order, and a user with no
        /// rows gets an empty successful list.
        /// </summary>
        public async Task<ApiResponse<IEnumerable<NotificationDto>>> GetUserNotificationsAsync(string userId, bool unreadOnly = false) {
            var query = _db.Notifications.Where(n => n.UserId == userId);
            if (unreadOnly)
            {
                query = query.Where(n => !n.IsRead);
            }
            var items = await query.OrderByDescending(n => n.CreatedAt).ToListAsync();
            return ApiResponse<IEnumerable<NotificationDto>>.Ok(items.Select(n => n.ToDto()));
        }

        public async Task<ApiResponse<NotificationDto>> MarkAsReadAsync(Guid id, string userId) {
            // FindAsync looks up by primary key alone, so ownership is checked separately below. A
            // missing id and another user's id give different failure messages.
            var n = await _db.Notifications.FindAsync(id);
            if (n == null)
            {
                return ApiResponse<NotificationDto>.Fail("Notification not found.");
            }
            if (n.UserId != userId)
            {
                return ApiResponse<NotificationDto>.Fail("Access denied.");
            }
            n.IsRead = true;
            await _db.SaveChangesAsync();
            return ApiResponse<NotificationDto>.Ok(n.ToDto(), "Notification marked as read.");
        }

        public async Task<ApiResponse<bool>> MarkAllAsReadAsync(string userId) {
            // Loads only unread rows, so already-read ones are not touched. When none match, the
            // loop does nothing and the call still reports success with true.
            var list = await _db.Notifications.Where(n => n.UserId == userId && !n.IsRead).ToListAsync();
            foreach (var n in list)
            {
                n.IsRead = true;
            }
            await _db.SaveChangesAsync();
            return ApiResponse<bool>.Ok(true, "All notifications marked as read.");
        }

        public async Task<ApiResponse<NotificationDto>> CreateNotificationAsync(CreateNotificationRequest request) {
            // UserId is the only field checked here. Title, Message and Type are copied from the
            // request as given.
            if (string.IsNullOrWhiteSpace(request.UserId))
            {
                return ApiResponse<NotificationDto>.Fail("UserId is required.");
            }
            var n = new Notification
            {
                Id = Guid.NewGuid(),
                UserId = request.UserId,
                Type = request.Type,
                Title = request.Title,
                Message = request.Message,
                IsRead = false,
                CreatedAt = DateTime.UtcNow,
                RelatedEntityId = request.RelatedEntityId
            };
            _db.Notifications.Add(n);
            await _db.SaveChangesAsync();
            return ApiResponse<NotificationDto>.Ok(n.ToDto(), "Notification created.");
        }

        public async Task<ApiResponse<int>> BroadcastAsync(BroadcastNotificationRequest request) {
            // Validation comes before the user query, so a blank title or message costs no
            // database work.
            if (string.IsNullOrWhiteSpace(request.Title) || string.IsNullOrWhiteSpace(request.Message))
            {
                return ApiResponse<int>.Fail("Title and message are required.");
            }
            var allUserIds = await _db.Users.Select(u => u.Id).ToListAsync();
            var now = DateTime.UtcNow;
            // Builds one System-type row per user id, all sharing the same timestamp and the
            // request's TournamentId as related entity. With 3 users this adds 3 rows and returns
            // 3; with no users it saves nothing new and returns 0 as a success.
            var notifications = allUserIds.Select(uid => new Notification
            {
                Id = Guid.NewGuid(),
                UserId = uid,
                Type = DorlaLio.Domain.Enums.NotificationType.System,
                Title = request.Title,
                Message = request.Message,
                IsRead = false,
                CreatedAt = now,
                RelatedEntityId = request.TournamentId
            }).ToList();
            _db.Notifications.AddRange(notifications);
            await _db.SaveChangesAsync();
            return ApiResponse<int>.Ok(notifications.Count, "Notifications sent.");
        }

}
