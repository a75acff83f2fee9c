/*
 * A base component for handle-like widgets that holds the widget object, its collider and its
 * type, with visibility toggled through the entity's core object.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch {
	public class Widget : BaseComponent
	{

		public GameObject go;
		public BoxCollider collider;
		public WidgetType type;

		public bool isShown = false;

		public void Show(bool show)
		{
			// isShown changes only when the core object exists.
			if(this.entity.core.gameObject != null) {
				this.entity.core.gameObject.SetActive (show);
				this.isShown = show;
			}
		}

		public Vector3 GetPos() 
		{
			return this.go.transform.position;
		}
	}
}
