namespace Walkthrough2D
{
	/// <summary>
	/// Windwo entity Data extended methods.
	/// </summary>
	public static class WindowDataExtension
	{
		/// <summary>
		/// Check if this entity has a WindowReference.
		/// </summary>
		public static bool HasWindow(this BaseEntity entity)
		{
			return entity.GetWindow() != null;
		}

		/// <summary>
		/// Try get the WindowReference from this entity.
		/// </summary>
		public static bool TryGetWindow( this BaseEntity entity, out WindowReference window )
		{
			return (window = entity.GetWindow()) != null;
		}

		/// <summary>
		/// Direct get the WindowReference from this entity.
		/// </summary>
		public static WindowReference GetWindow(this BaseEntity entity)
		{
			return entity.cached.windowReference;
		}

		/// <summary>
		/// Check if this selectable component is registered to a WindowReference.
		/// </summary>
		public static bool HasWindow(this Selectable selectable)
		{
			return selectable.entity.HasWindow();
		}

		/// <summary>
		/// Direct get the WindowReference from this selectable component.
		/// </summary>
		public static WindowReference GetWindow(this Selectable selectable)
		{
			return selectable.entity.GetWindow();
		}
	}
}
