using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D
{
	public class W2DStructure
	{
		public W2DController controller;
		// USER INPUT

		public Transform target;
		// UPDATED PER H2DControllers.Update (i.e. updated every time GUI updates)
		public bool isActive;

		public ArchRoom sketchSelectedRoom;

		public int assignedLayer;

		public Layers2D layers;

		// UTIL
		internal Storey targetStorey;

		// LISTS

		// walls are contained as WallReference objects
		// these are updated if the wall entity changes somehow
		// Therefore, no need to re-instantiate
		public List<WallReference> walls;
		public HashSet<Wall> addedWalls;
		public HashSet<WallReference> removedWalls;
		public HashSet<WallReference> modifiedWalls;
		public Sketch.CreateWallState createWallState;

		public List<RoomReference> rooms;
		public HashSet<ArchRoom> addedRooms;

		public List<ProceduralView> proceduralViews; // used to reference the proc gen roomview
		internal HashSet<AreaMeshView> areaMeshViews;
		internal Material roomhighlightMaterial; // used to switch materials for the room view when selected

		public List<DoorReference> doors;

		internal List<WindowReference> windows;
		public List<EmptyOpeningReference> openings;
		internal List<RoomLabel> roomLabels; // using same class to refer to instantiated views
		internal List<MetricLabel> metricLabels; // using same class to refer to instantiated views
		internal List<ImperialLabel> imperialLabels; // using same class to refer to instantiated views

		// WIDGETS
		public List<Sketch.Widget> widgets;
		public List<LineWidget> lineWidgets;
		public List<Stairs2D> stairs;
		public List<SceneElement> sceneElements;
		public HashSet<Stairs> addedStairs;
		public HashSet<Opening> addedOpening;

		public StoreyReference storey;
		public List<Object2D> object2D;
		public HashSet<ObjectInfo> addedObject2D;
		internal List<RoomLabel> roomLabels3D;
		public List<StoreyReference> storeys;
		public List<FloorName> floorNames;
		internal HashSet<GameObject> modified3Ds;

		// this holder transform is reset on update, and has all of this structure's entities as children
		// child of this holder will also have it under a 'holder', e.g. wallHolder, WidgetHolder
		public List<GameObject> holders;
		public GameObject globalHolder;
		public GameObject roomHolder;
		public GameObject wallHolder;
		public GameObject wallGhostsHolder;
		public GameObject doorHolder;
		public GameObject windowHolder;
		public GameObject openingHolder;
		public GameObject roomLabelHolder;
		public GameObject floorNameHolder;
		public GameObject widgetHolder;
		public GameObject measurementHolder;
		public GameObject alignmentHolder;
		public GameObject roomLabel3DHolder;
		public GameObject sketchNotesHolder;
		public GameObject dimensionArrows;
		public GameObject dimensionHolder;
		public static float alignmentY;

		internal MmCamera initialCam;
		internal MmCamera camera;
		public ZoomPanState zoomPanState;
		public InputState input;
		public float scaleFactor;
		internal Bounds storey3DBounds;

		public int currentSelection = 0;
		public bool isSelectedObjectDirty = false;
		public bool isDeleteSelectedObjectDirty = false;
		public bool isDimensionsDirty = false;	// a length lock changed: the dimensions need refreshing
		public bool arePreviewDimensionsShown;
		public List<Selectable> selectables;

		public ComponentTracker<Selectable> selectedTracker;
		public List<Selectable> selectedObjects;
		public bool cancelSelection;

		public ComponentTracker<Sketch.ResizableEdges> resizedTracker;

		public ComponentTracker<Selectable> movedTracker;

		public ComponentTracker<RawOpening> openingTracker;

		public ComponentTracker<PlaceableRoomLabel> placeableRoomLabels;

		public UnityEngine.Camera mainCamera => camera.unityCamera;

		public IComponentTracker[] componentTrackers
		{
			get
			{
				return new IComponentTracker[] { selectedTracker, resizedTracker, movedTracker, openingTracker };
			}
		}

		public Selectable inputClickStartSelectable;
		public Selectable inputClickDownSelectable;
		public Selectable inputClickUpSelectable;

		// Events that have occured at this frame
		public HashSet<string> events;

		internal APEX.RegionController regions; //Value. Only to be used at the end of update to manually delete selected regions.

		public W2DStructure()
		{
			events = new HashSet<string>();
			this.zoomPanState = new ZoomPanState();
			this.input = new InputState();

			this.proceduralViews = new List<ProceduralView>();
			this.areaMeshViews = new HashSet<AreaMeshView>();

			this.walls = new List<WallReference>();
			this.rooms = new List<RoomReference>();
			this.doors = new List<DoorReference>();
			this.windows = new List<WindowReference>();
			this.openings = new List<EmptyOpeningReference>();

			this.roomLabels = new List<RoomLabel>();
			this.metricLabels = new List<MetricLabel>();
			this.imperialLabels = new List<ImperialLabel>();

			this.widgets = new List<Sketch.Widget>();

			this.stairs = new List<Stairs2D>();
			this.sceneElements = new List<SceneElement>();
			this.object2D = new List<Object2D>();

			this.selectedObjects = new List<Selectable>();
			this.selectables = new List<Selectable>();
			this.roomLabels3D = new List<RoomLabel>();
			this.storeys = new List<StoreyReference>();
			this.floorNames = new List<FloorName>();

			this.modified3Ds = new HashSet<GameObject>();
			this.addedStairs = new HashSet<Stairs>();
			this.addedObject2D = new HashSet<ObjectInfo>();
			this.addedRooms = new HashSet<ArchRoom>();
			this.addedWalls = new HashSet<Wall>();
			this.addedOpening = new HashSet<Opening>();
			this.removedWalls = new HashSet<WallReference>();
			this.modifiedWalls = new HashSet<WallReference>();

			this.resizedTracker = new ComponentTracker<Sketch.ResizableEdges>();
			this.selectedTracker = new ComponentTracker<Selectable>();
			this.movedTracker = new ComponentTracker<Selectable>();
			this.openingTracker = new ComponentTracker<RawOpening>();
			this.placeableRoomLabels = new ComponentTracker<PlaceableRoomLabel>();
		}

		public bool TryCast<T>(W2DStructure structure, out T result)
			where T : W2DStructure
		{
			var castedResult = structure as T;
			bool hasCast = castedResult != null;
			result = hasCast ? castedResult : null;
			return hasCast;
		}

		public void TryAddSelectable(Selectable item)
		{
			if (selectables.Contains(item))
				return;
			selectables.Add(item);
		}

		public string GetSelectionDescription()
		{
			string content = selectedObjects.Count + " selected objects:";
			for (int selectedIter = 0; selectedIter < selectedObjects.Count; selectedIter++)
			{
				var selected = selectedObjects[selectedIter];
				if (selected == null)
					continue;
				content += "\n " + selectedIter + ": " + selected.name;
			}

			return content;
		}

		public void ParentToWallHolder(GameObject go)
		{
			ParentToHolder(go.transform, wallHolder);
		}

		public void ParentToRoomHolder(GameObject go)
		{
			ParentToHolder(go.transform, roomHolder);
		}

		public void ParentToWidgetHolder(GameObject go)
		{
			ParentToHolder(go.transform, widgetHolder);
		}

		public void ParentToGlobalHolder(GameObject go)
		{
			ParentToGlobalHolder(go.transform);
		}

		public void ParentToGlobalHolder(Transform transform)
		{
			ParentToHolder(transform, globalHolder);
		}

		public void ParentToHolder(Transform transform, GameObject holder)
		{
			transform.SetParent(holder.transform, false);
		}
	}
}
