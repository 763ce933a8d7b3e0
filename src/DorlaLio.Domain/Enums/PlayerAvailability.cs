/*
 * A player's status for a match: active, no-show or withdrew.
 */
namespace DorlaLio.Domain.Enums;

public enum PlayerAvailability
{
    Active = 0,
    NoShow = 1,
    Withdrew = 2
}
