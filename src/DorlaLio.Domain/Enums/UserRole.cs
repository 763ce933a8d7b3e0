/*
 * Lists user roles; Admin is 0, so it is the default value.
 */
namespace DorlaLio.Domain.Enums;

public enum UserRole
{
    Admin = 0,
    Organizer = 1,
    Player = 2,
    User = 3,
    CourtStaff = 4
}
