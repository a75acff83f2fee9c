namespace Walkthrough2D.Sketch
{
	// selection tools of the sketch (W2DStructure.currentSelection)
	public static class SketchSelections
	{
		public const int move = 1;
	}
}
