/*
 * Links a 3D source object to a 2D entity used while it is dragged in from a menu. Create stores
 * the source on a new entity. RelateEntityWithSource sets the 2D view, which GetViewSelectable
 * needs.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch {
	public class MenuDroppable : BaseComponent
	{
		public GameObject source3D {get; private set;}
		public BaseEntity view2D {get; private set;}
		public bool isDragging = false;

		public Selectable GetViewSelectable()
		{
			return view2D.cached.selectable;
		}

		/// <summary>
		/// view2D stays unset until RelateEntityWithSource is called.
		/// </summary>
		public static MenuDroppable Create(GameObject source)
		{
			MenuDroppable menuDroppable = BaseEntity.Create().AddComponent<MenuDroppable>();
			menuDroppable.source3D = source;
			menuDroppable.isDragging = false;
			return menuDroppable;
		}

		public void RelateEntityWithSource(BaseEntity entity)
		{
			this.view2D = entity;
		}
	}
}
