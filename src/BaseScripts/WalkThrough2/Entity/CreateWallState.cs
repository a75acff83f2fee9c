/*
 * Holds the wall being created and a ready flag. wall3D reads the 3D wall through the reference,
 * or gives null.
 */
namespace Walkthrough2D.Sketch {
	public class CreateWallState
	{
		public WallReference wall2DReference;
		public bool isReady;
		public Wall wall3D => wall2DReference == null ? null : wall2DReference.wall;

		public static readonly CreateWallState emptyWall = new CreateWallState
		{
			wall2DReference = null,
		};
	}

	public static class CreateWallStateExtension
	{
		public static bool IsEmpty(this CreateWallState wallState)
		{
			// This compares references, so only the shared emptyWall instance counts as empty; a
			// new state with a null reference does not.
			return wallState == CreateWallState.emptyWall;
		}
	}
}
