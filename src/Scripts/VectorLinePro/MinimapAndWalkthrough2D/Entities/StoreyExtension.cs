namespace Walkthrough2D
{
	using UnityEngine;

	/// <summary>
	/// Storey info scene generator extension.
	/// </summary>
	public static class StoreyExtensions
	{
		/// <summary>
		/// Determines whether the specified <see cref="ArchRoom"/> is on the same storey or floor.
		/// </summary>
		/// <returns><c>true</c> if the specified room is on same storey; otherwise, <c>false</c>.</returns>
		/// <param name="room">ArchRoom.</param>
		/// <param name="storey">Storey.</param>
		public static bool IsOnSameStorey(this ArchRoom room, Transform storey)
		{
			if (room.storey == null) return false;
			return (room.storey.transform == storey.transform);
		}

		/// <summary>
		/// Determines whether the specified <see cref="Wall"/> is on the same storey or floor.
		/// </summary>
		/// <param name="wall">Wall.</param>
		/// <param name="storey">Storey.</param>
		/// <returns><c>true</c> if the specified wall is on same storey; otherwise, <c>false</c>.</returns>
		public static bool IsOnSameStorey(this Wall wall, Transform storey)
		{
			return wall.storey != null && wall.storey.transform == storey;
		}
	}
}
