/// <summary>
/// The side of a wall that stays in place when its thickness changes.
/// </summary>
public enum AnchorSide
{
    Middle,
    Side0,
    Side1,
    Auto
}
