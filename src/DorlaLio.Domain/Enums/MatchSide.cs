/*
 * The two match sides, One and Two, valued 1 and 2 like MatchPlayer.Side.
 */
namespace DorlaLio.Domain.Enums;

public enum MatchSide
{
    One = 1,
    Two = 2
}
