/*
 * Lists notification kinds; System covers those outside matches, bookings, tournaments.
 */
namespace DorlaLio.Domain.Enums;

public enum NotificationType
{
    MatchUpdate = 0,
    BookingConfirmation = 1,
    TournamentAnnouncement = 2,
    System = 3
}
