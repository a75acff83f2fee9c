/*
 * Implements IUpdateWalkthrough2D with an Update that does nothing for any structure.
 */
namespace Walkthrough2D.Sketch {
	public class AddRoomSelectables : IUpdateWalkthrough2D
	{
		public void Update(W2DStructure structure)
		{
		}
	}
}
