/// <summary>
/// The two sides of a wall as side indices (the wall's WallVec 0 and 1), as passed to Wall.HasSkirtingBoard.
/// </summary>
public static class RoomSide
{
	public const int Left = 0;
	public const int Right = 1;
}
