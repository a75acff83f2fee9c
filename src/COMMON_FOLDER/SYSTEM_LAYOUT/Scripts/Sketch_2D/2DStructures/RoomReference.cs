/*
 * Links an ArchRoom's floor mesh to a selectable 2D view for the sketch. Create builds an entity
 * and binds it to the room in both directions. It chooses either the room's cached floor or the
 * given renderer as the visible source, then records the mesh vertices that lie at the bottom of
 * its world bounds. Create2DRoom builds a View2D and a mesh collider under a holder. AddSelectable
 * wires touch and highlight onto that view. SetRelatedWalls gathers the walls used for
 * highlighting. DestroyEntity removes the view and the reference entity. Both room materials are
 * lazily created statics shared by every room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D {
	public sealed class RoomReference : BaseComponent {
		private static Material mSharedMaterial;
		private static Material mHighlightMaterial;

		//== Instance Properties ============================================ 
		public VisibleComponent visible { get { return entity.cached.visible; } }		

		public Vector3[] floorVertices { get; set; }
		/// <summary>
		/// Create sets an empty array when the visible filter has no mesh; that makes this true and
		/// makes Create2DRoom skip the room.
		/// </summary>
		public bool IsFloorMissing { get { return floorVertices.Length == 0; } }

		//// Room(s) inside UnionFloor
		public ArchRoom archRoom { get; set; }
		public List<WallReference> relatedWalls { get; set; }
		public float recordedArea { get; set; }
		/// <summary>
		/// Compares the live area with the area recorded in Create, within Utils.AlmostZero
		/// tolerance.
		/// </summary>
		public bool IsRoomAreaChanged { get { return !Utils.AlmostZero(archRoom.area - recordedArea); } }

		public View2D view2D { get; private set; }
		/// <summary>
		/// Available only after Create2DRoom has assigned the collider.
		/// </summary>
		public Mesh mesh { get { return collider.sharedMesh; } }
		public MeshCollider collider { get; private set; }

		//== Static Properties =============================================== 
		public static Material sharedMaterial {
			get {
				mSharedMaterial = mSharedMaterial ?? W2DUtils.CreateUnlitMaterial(Color.white);
				return mSharedMaterial;
			}
		}

		/// <summary>
		/// The selection colour is blended 30% of the way from white. It is computed once, so later
		/// theme changes are not picked up.
		/// </summary>
		public static Material highlightMaterial {
			get {
				if (mHighlightMaterial == null) {
					Color highlightColor = UIThemeBindExtension.Get_SELECTION_BackgroundNormal();
					highlightColor = Color.Lerp(Color.white, highlightColor, 0.3f);
					mHighlightMaterial = W2DUtils.CreateUnlitMaterial(highlightColor);
				}
				return mHighlightMaterial;
			}
		}

		/// <summary>
		/// True for a non-"CacheFloor" object of an interior room whose floor is shown. Also true
		/// for the "CacheFloor" object of a room whose floor is hidden, where the room need not be
		/// interior.
		/// </summary>
		public static bool IsValidFloor(GameObject target){
			ArchRoom room = CameraController.GetMainObject (target).GetComponent<ArchRoom> ();
			bool isCacheFloor = (room != null && room.IsFloorHidden() && target.name.Equals("CacheFloor"));
			return ( room != null && room.isInterior && !room.IsFloorHidden() && ! target.name.Equals("CacheFloor") ) || isCacheFloor;
		}

		//== Public Static Methods ==========================================

		/// <summary>
		/// Create RoomReference component.
		/// </summary>
		/// 
		public static RoomReference Create(MeshRenderer renderer) {
			BaseEntity entity = BaseEntity.Create();
			RoomReference component = entity.cached.roomReference = entity.AddComponent<RoomReference> ();
			component.archRoom = CameraController.GetMainObject (renderer.gameObject).GetComponent<ArchRoom> ();
			component.archRoom.view2D = component;
			component.recordedArea = component.archRoom.area;

			MeshFilter filter = null;
			MeshRenderer rend = null;

			MeshFilter cachedMeshFilter = component.archRoom.floorObj.GetComponent<MeshFilter> ();
			// The cached floor becomes the core and visible source only when it exists and the
			// real floor is hidden or has no vertices. In every other case the passed renderer is
			// used, filter stays null, and vertices come from the visible filter.
			if(component.archRoom.cachedRoomFloor != null){
				if(component.archRoom.IsFloorHidden() || cachedMeshFilter.mesh.vertices.Length == 0){
					filter = component.archRoom.cachedMeshFilter;
					rend = component.archRoom.cachedRoomFloor.GetComponent<MeshRenderer>();
					entity.cached.visible = entity.AddComponent<VisibleComponent> ();
					entity.core.SetCore (rend.gameObject);
					entity.cached.visible.SetVisible (rend);
				}else{
					//renderer is actual floor model
					entity.cached.visible = entity.AddComponent<VisibleComponent> ();
					entity.core.SetCore (renderer.gameObject);
					entity.cached.visible.SetVisible (renderer);
				}
			}else{
				//renderer is actual floor model
				entity.cached.visible = entity.AddComponent<VisibleComponent> ();
				entity.core.SetCore (renderer.gameObject);
				entity.cached.visible.SetVisible (renderer);
			}

			component.relatedWalls = new List<WallReference>();

			if (component.archRoom == null) throw new Exception(			// Quick check
				"Invalid Room Reference Component"
			);

			// Find floor vertices

			Bounds bound = component.visible.meshRenderer.bounds;
			float centerY = bound.center.y; 
			float floorMaxY = bound.extents.y;

			// stop if floor is not present
			if (component.visible.filter.sharedMesh == null) {
				// With no mesh, the room gets an empty vertex array and returns early;
				// relatedWalls is already set by then.
				component.floorVertices = new Vector3[0];
				return component;
			}
			Vector3[] vertices = filter != null ? filter.mesh.vertices : component.visible.filter.sharedMesh.vertices;

			var floorVertices = new List<Vector3>();
			// yPos is the bottom of the renderer's world bounds. Vertices whose transformed y
			// almost equals it are kept, in local space. For example, centre y 0.1 and extent 0.1
			// give yPos 0.
			float yPos = centerY - floorMaxY;
			for (int i = 0, l = vertices.Length; i < l; i++) {
				Vector3 pos = component.GetTransform ().TransformPoint (vertices [i]);
				if (Utils.AlmostZero (yPos - pos.y)) floorVertices.Add (vertices [i]);
			}
			component.floorVertices = floorVertices.ToArray();

			return component;

		}

		/// <summary>
		/// Create Room Holder GameObject
		/// </summary>
		/// <returns>The Game Object</returns>
		public static GameObject CreateHolderAndRooms(ICollection<RoomReference> rooms, bool createRooms = true) {
			// The holder sits at the world origin. With createRooms false it is returned with no
			// rooms.
			var holder = new GameObject("RoomHolder");
			holder.transform.position = Vector3.zero;
			if (createRooms) Create2DRooms (holder.transform, rooms);
			return holder;
		}

		public static void Create2DRooms(Transform roomHolder, ICollection<RoomReference> rooms) {
			
			foreach (var room in rooms) {
				Create2DRoom(roomHolder, room);
			}
		}

		/// <summary>
		/// Does nothing for a room with no floor vertices. The view and its collider share one
		/// mesh, taken by default from the room's own MeshFilter. One frame later, in sketch mode,
		/// "CacheFloor" children of the holder are hidden and every other child is shown.
		/// </summary>
		public static void Create2DRoom(Transform roomHolder, RoomReference room, Mesh mesh = null) {
			if (room.IsFloorMissing) return;

			var view = room.view2D = View2D.CreateNew(roomHolder, room.entity, sharedMaterial);
			view.GetTransform().localPosition = Vector3.zero;

			var m = mesh;
			if (mesh == null) m = room.GetGameObject().GetComponent<MeshFilter>().sharedMesh;
			view.visible.filter.sharedMesh = m;

			MeshCollider collider = view.GetGameObject().AddComponent<MeshCollider>();
			collider.sharedMesh = m;
			room.collider = collider;
			Utils.CallMethodNextFrame(delegate() {  
				if(CameraController.self.sketchMode){
					foreach(Transform item in roomHolder){
						if (item.gameObject.name == "CacheFloor") {
							item.gameObject.SetActive(false);
						} else {
							item.gameObject.SetActive(true);
						}
					}
				}
			});
		}

		/// <summary>
		///		Returns the material of the current room.
		/// </summary>
		/// <returns>Material of the room.</returns>
		public Material GetMaterial() {
			// Returns the shared material of the first renderer under the view's first child, or
			// null at any missing step.
			if (view2D == null || view2D.visible == null) return null;
			var m2d = view2D.GetTransform();
			if (m2d == null || m2d.childCount < 1){
				return null;
			}
			Transform child = m2d.GetChild(0);
			if (child == null) return null;
			MeshRenderer rend = child.GetComponentInChildren<MeshRenderer>();
			if (rend == null) return null;
			return rend.sharedMaterial;
		}

		//== Public Instance Methods ========================================
		public void Refresh() {
			if (collider != null) {
				collider.enabled = false;
				collider.enabled = true;
			}
		}

		public static void DestroyEntity(RoomReference reference) {
			// view2D is null when the floor was missing, so only the reference entity is destroyed
			// then.
			if (reference.view2D != null) {
				BaseEntity.DestroyEntity(reference.view2D.entity);
			}
			BaseEntity.DestroyEntity(reference.entity);
		}

		public void AddSelectable(List<Selectable> selectableList, Camera viewingCamera, Material material) {
			// Needs Create2DRoom to have run, since view2D is dereferenced. A paste-only
			// selectable is added first, then the touch and highlight selectable, which is kept
			// out of multi-select. The list gains the selectable only if it is not already there.
			var gameObject = view2D.GetGameObject();
			if (gameObject == null) return;

			var hl = new HighlightRoom(gameObject, relatedWalls, material);
			var tc = new TouchCollider(viewingCamera, collider);

			//Unselectables, paste should only be track by the ObjectAccordionInfo
			entity.AddSelectable(new ObjectAccordionInfo("Paste", SelectionGroupType.SKETCHFLOOR));

			// Add Selectable to entity
			var selectable = entity.AddSelectable(tc, hl);
			selectable.AllowMultiselect(false);	// Not allowed to multi-select walls
			selectable.SetElement(SceneTrackers.GetRoom(archRoom));

			// Add to list if list does not contains the selectable
			if (!selectableList.Contains(selectable))
				selectableList.Add(selectable);
		}

		public void SetHighlight(bool state) {
			// Depends on the selectable added by AddSelectable.
			var hl = this.GetSelectable().highlight;
			if (state) hl.Show(); else hl.Hide();
		}

		public void SetRelatedWalls() {
			// Rebuilds the list by calling ForEachWallSide with the previous side until it returns
			// null. Sides without a wall or a 2D reference are skipped, and a wall reached from
			// two sides is added only once.
			relatedWalls.Clear();

			WallSide wS = null;
			while ((wS = archRoom.ForEachWallSide(wS)) != null) {
				if (wS == null) continue;

				Wall wall = wS.wall;
				if (wS.wall == null) continue;

				WallReference reference = wall.wall2D;
				if (reference == null) continue;

				if (!relatedWalls.Contains(reference))
					relatedWalls.Add(reference);
			}
		}

		public void SetDimensionLineLastKnownGoodPosition(Vector3 hPt, Vector3 vPt){
			archRoom.hLineLastKnownGoodPos = hPt;
			archRoom.vLineLastKnownGoodPos = vPt;
			// Marks the stored horizontal and vertical points as usable.
			archRoom.hasLastKnownGoodPoints = true;
		}
	}

	public static class RoomReferenceExtension {
		public static RoomReference GetRoomReferenceOfRoom(this W2DStructure structure, ArchRoom room) {
			// Linear search through the structure's rooms; returns null when no reference matches.
			foreach(var rr in structure.rooms) {
				if (rr.archRoom == room) return rr;
			}

			return null;
		}
	}
}
