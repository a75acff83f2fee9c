// Ways an object may be mounted, as bits of its placement (PlaceOn): on a wall surface, or carried on any object.
[System.Flags]
public enum MountMode
{
	WallSurface = (int)PlaceOn.Wall,
	CarryAnyObject = (int)PlaceOn.ObjectSide,
}
