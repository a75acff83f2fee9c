namespace Walkthrough2D
{
	/// <summary>
	/// Entity component holding the dimension (measurement) controller of its entity.
	/// </summary>
	public sealed class MeasureView : BaseComponent
	{
		/// <summary>
		/// The measurable shown for this entity (wall, opening or room dimensions).
		/// </summary>
		public WalkthroughMeasurable measurable;
	}
}
