/*
 * Lists staff role request states; Pending is the default value.
 */
namespace DorlaLio.Domain.Enums;

public enum StaffRoleRequestStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
}
