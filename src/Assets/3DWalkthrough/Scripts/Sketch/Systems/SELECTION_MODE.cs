namespace Walkthrough2D.Sketch
{
	// values of W2DStructure.currentSelection
	public static class SELECTION_MODE
	{
		public const int MULTIPLE = 2;
	}
}
