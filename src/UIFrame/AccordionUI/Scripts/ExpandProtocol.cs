namespace AccordionUI {
	public sealed class ExpandProtocol {

		public float yPivot { get; private set; }

		ExpandProtocol(float yPivot) {
			this.yPivot = yPivot;
		}

		/// <summary>
		/// Expanding the next items top down and remove from bottom up
		/// </summary>
		public static readonly ExpandProtocol bottom = new ExpandProtocol(1);

		/// <summary>
		/// Expanding the next items bottom up and remove from top dow
		/// </summary>
		public static readonly ExpandProtocol top = new ExpandProtocol(0);

		/// <summary>
		/// Expanding the bottom down but removing top down
		/// </summary>
		public static readonly ExpandProtocol bottomTop = new ExpandProtocol(0.5f);
	}
}
