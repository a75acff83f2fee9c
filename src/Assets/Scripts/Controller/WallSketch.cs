/// <summary>
/// Options of a wall sketched in the 3D view. The WallType values are Wall.CreateWall option bits, so they combine with |.
/// </summary>
public static class WallSketch
{
	public static class WallType
	{
		/** Snap the start of the sketched wall to the joint it starts from. */
		public const int IndividualStart = Wall.Option_SnapStart;
		/** Keep locked neighbour lengths while the end is dragged out. */
		public const int ScaleToEnd = Wall.Option_FixNeighbouringLocks;
		/** Take the usual materials from the neighbouring wall. */
		public const int Typical = Wall.Option_InheritFromNeighbour;
	}
}
