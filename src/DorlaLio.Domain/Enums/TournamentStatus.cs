/*
 * Lists tournament states; Draft is 0 and therefore the default value.
 */
namespace DorlaLio.Domain.Enums;

public enum TournamentStatus
{
    Draft = 0,
    Published = 1,
    InProgress = 2,
    Completed = 3,
    Cancelled = 4
}
