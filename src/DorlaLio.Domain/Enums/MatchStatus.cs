/*
 * Lists match states; each member has an explicit, fixed number.
 */
namespace DorlaLio.Domain.Enums;

public enum MatchStatus
{
    Scheduled = 0,
    InProgress = 1,
    Completed = 2,
    Cancelled = 3,
    Postponed = 4
}
