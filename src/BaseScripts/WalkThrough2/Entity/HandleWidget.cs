/*
 * Builds handle widgets for the map. Create makes an entity and instantiates the prefab found at
 * the path-table entry whose index is the widget type's integer value. It stores the prefab's
 * sprite renderer and box collider, tints the widget with the selection background colour, and
 * registers the instantiated object as the entity's core. SetPos places the object a fixed height
 * above the current storey, and the attach methods record the wall reference or raw opening the
 * handle belongs to.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch {
	public class HandleWidget : Widget
	{
		//Path defination of Widget Prefabs
		static string[] widgetPrefabPath = new string[] {
			string.Empty,
			"Minimap/CurvingWallHandlePrefab",
			"Minimap/JointHandlePrefab",
			"Minimap/WallHeightIndicatorPrefab",
            "Minimap/ResizeEdgeWidget",
            "Minimap/LabelMoveWidget",
            "Minimap/LabelRotateWidget",
            "Minimap/LabelResizeWidget",
		};

        private const string CURVING_WALL = "Minimap/CurvingWallHandlePrefab";
		private const string JOINT_HANDLE = "Minimap/JointHandlePrefab";
		private const string WALL_HEIGHT_INDICATOR = "Minimap/WallHeightIndicatorPrefab";
        private const string RESIZE_EDGE = "Minimap/ResizeEdgeWidget";
        private const string LABEL_MOVE = "Minimap/LabelMoveWidget";
        private const string LABEL_ROTATE = "Minimap/LabelRotateWidget";
        private const string LABEL_RESIZE = "Minimap/LabelResizeWidget";
        public const float HEIGHT_OFFSET = 2.5f;
		private SpriteRenderer renderer;
		public WallReference attachedWall {get; private set;}
		public RawOpening attachedRawOpening { get; private set; }

		public static GameObject CreateWidgetHolder()
		{
			GameObject holder = new GameObject ("WidgetHolder");
			Transform holderTransform = holder.transform;
			holderTransform.localEulerAngles = new Vector3 (0, 0, 0);
			holderTransform.localPosition = new Vector3 (0, 0.6f, 0);
			return holder;
		}

		public static HandleWidget Create (WidgetType type)
		{
			BaseEntity entity = BaseEntity.Create ();

			HandleWidget widget = entity.AddComponent<HandleWidget>();

			//Load the prefabs based on designated type
			widget.go = CreateWidget (widgetPrefabPath [(int)type]);
			// Only the first SpriteRenderer found in the prefab's hierarchy is stored.
			widget.renderer = widget.go.GetComponentInChildren<SpriteRenderer> ();
			widget.collider = widget.go.GetComponentInChildren<BoxCollider> ();

			widget.SetWidgetColor(UIThemeBindExtension.Get_SELECTION_BackgroundNormal());

			widget.type = type;

			entity.core.SetCore (widget.go.gameObject);
			return widget;
		}

		//Loads the prefabs from given path
		private static GameObject CreateWidget(string path)
		{
			return GameObject.Instantiate(Resources.Load<GameObject>(path));
		}

		public void SetWidgetColor(Color color)
		{
			// Does nothing when there is no widget object or it has no sprite, so it is harmless
			// to call before the prefab exists.
			if(this.go != null) {
				SpriteRenderer sprite = this.go.GetComponentInChildren<SpriteRenderer>();
				if(sprite != null) {
					sprite.color = color;
				}

			}
		}

		public ViewRefresher refresher = ProceduralView.DefaultRefresher;

		public void SetPos(Vector3 pos)
		{
			Storey storey = MainSystem.shared.currentStorey;
			// The incoming pos.y is always replaced: with a storey at y = 3 outside preview the
			// handle ends at 3 + 2.5 = 5.5, in preview the storey y is first scaled by
			// STOREY_POSY_MULTIPLIER, and with no current storey it sits at 2.5.
			float storeyHeight = storey != null ?
				MainSystem.shared.preview.isOnPreviewMode ?
				storey.transform.position.y * StoreyReference.STOREY_POSY_MULTIPLIER : storey.transform.position.y : 0;
			pos.y =  storeyHeight + HEIGHT_OFFSET;
			this.go.transform.position = pos;
		}

		public void AttachWallReference (WallReference wallReference)
		{
			this.attachedWall = wallReference;
		}

		public void AttachRawOpening(RawOpening rawOpening)
		{
			attachedRawOpening = rawOpening;
		}
	}
}
