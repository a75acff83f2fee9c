using System.Collections.Generic;

namespace Walkthrough2D
{
	/// <summary>
	/// Tracks a set of items: the ones alive, and the ones added or removed since the last ClearState (i.e. this frame).
	/// </summary>
	public class ComponentTracker<T> : IComponentTracker
	{
		public HashSet<T> alive = new HashSet<T>();
		public HashSet<T> addedItems = new HashSet<T>();
		public HashSet<T> removeItem = new HashSet<T>();

		public void AddComponent(T item)
		{
			alive.Add(item);
			addedItems.Add(item);
			removeItem.Remove(item);
		}

		public void RemovedComponent(T item)
		{
			alive.Remove(item);
			addedItems.Remove(item);
			removeItem.Add(item);
		}

		public bool HasNewItem()
		{
			return addedItems.Count > 0;
		}

		public bool HasRemovedItem()
		{
			return removeItem.Count > 0;
		}

		/// <summary>
		/// Forgets everything, alive items included.
		/// </summary>
		public void Clean()
		{
			alive.Clear();
			ClearState();
		}

		/// <summary>
		/// Forgets this frame's additions and removals.
		/// </summary>
		public void ClearState()
		{
			addedItems.Clear();
			removeItem.Clear();
		}
	}
}
