/// <summary>
/// Which part of a wall is kept in place when one of its ends is adjusted.
/// </summary>
public enum KeepWhich
{
    Middle,
    SameSide,
    OtherSide
}
