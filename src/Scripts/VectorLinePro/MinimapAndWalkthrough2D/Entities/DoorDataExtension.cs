namespace Walkthrough2D
{
	/// <summary>
	/// Door entity Data extended methods.
	/// </summary>
	public static class DoorDataExtension
	{
		/// <summary>
		/// Try get the DoorReference from this entity.
		/// </summary>
		public static bool TryGetDoor(this BaseEntity entity, out DoorReference door)
		{
			return (door = entity.GetDoor()) != null;
		}

		/// <summary>
		/// Direct get the DoorReference from this entity.
		/// </summary>
		public static DoorReference GetDoor(this BaseEntity entity)
		{
			return entity.cached.doorReference;
		}

		/// <summary>
		/// Check if this selectable component is registered to a DoorReference.
		/// </summary>
		public static bool HasDoor(this Selectable selectable)
		{
			return selectable.entity.GetDoor() != null;
		}

		/// <summary>
		/// Direct get the DoorReference from this selectable component.
		/// </summary>
		public static DoorReference GetDoor(this Selectable selectable)
		{
			return selectable.entity.GetDoor();
		}
	}
}
