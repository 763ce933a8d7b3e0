/*
 * Names the two entity kinds a favorite can point to.
 */
namespace DorlaLio.Domain.Enums;

public enum FavoriteEntityType
{
    Tournament = 0,
    Player = 1
}
