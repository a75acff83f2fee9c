namespace Walkthrough2D
{
	using UnityEngine;
	using Vectrosity;

	/// <summary>
	/// Highlight an object2d.
	/// </summary>
	public sealed class HighlightObject2D : IHighlight
	{
		/// <summary>
		/// The renderer.
		/// </summary>
		private SpriteRenderer renderer;

		/// <summary>
		/// The target transform.
		/// </summary>
		private Transform targetTransform;

		/// <summary>
		/// The default highlight.
		/// </summary>
		private HighlightFinalize defaultHighlight;

		/// <summary>
		/// The highlight holder.
		/// </summary>
		private GameObject highlightHolder;

		/// <summary>
		/// Gets a value indicating whether this instance is highlighted.
		/// </summary>
		/// <value><c>true</c> if this instance is highlighted; otherwise, <c>false</c>.</value>
		public bool isHighlighted { get { return defaultHighlight.isHighlighted; } }

		/// <summary>
		/// Initializes a new instance of the <see cref="Walkthrough2D.HighlightObject2D"/> class.
		/// </summary>
		/// <param name="spriteRenderer">Sprite renderer.</param>
		public HighlightObject2D(SpriteRenderer spriteRenderer)
		{
			targetTransform = spriteRenderer.transform;
			renderer = spriteRenderer;
			defaultHighlight = new HighlightFinalize(spriteRenderer.gameObject, SVGObjectController.highlight);
		}

		/// <summary>
		/// Hide this instance.
		/// </summary>
		public void Hide()
		{
			defaultHighlight.Hide();
		}

		/// <summary>
		/// Show this instance.
		/// </summary>
		public void Show()
		{
			//We will generate a fresh cloned instance of what we want to highlight as a legitimate highlight
			if (highlightHolder != null)
				MonoBehaviour.DestroyImmediate(highlightHolder);

			highlightHolder = MonoBehaviour.Instantiate(renderer.gameObject);
			highlightHolder.gameObject.name = "Highlight";
			var highlightHolderTransform = highlightHolder.transform;
			highlightHolderTransform.SetParentAndFollow(targetTransform);
			highlightHolderTransform.Translate(new Vector3(0, 0.1f, 0), Space.Self);
			highlightHolderTransform.localRotation = Quaternion.identity;
			defaultHighlight.Show();
		}
	}
}
