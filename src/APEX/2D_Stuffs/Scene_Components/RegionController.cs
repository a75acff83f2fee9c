/*
 * Keeps track of which building regions the selected scene objects belong to, and lets the region
 * UI link, unlink, create, rename, delete and focus regions. It also draws a dashed outline around
 * the walls that bound the linked regions. RegionController receives UI callbacks through
 * RegionUIView.UIEvents and, after each edit, refreshes the view's option lists and the outline.
 * Its per-frame OnLateUpdate re-reads the selection from SceneTrackers and rebuilds the outline
 * while elements move. It then empties the BuildingRegionEvents buffer, so recorded additions,
 * removals and focus changes stay readable only until that call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace APEX {

	/// <summary>
	/// Buffers region changes between clears: for each region, the set of objects added and the set
	/// removed, plus the last focus change. Because each set is a HashSet, recording the same
	/// object twice on one region keeps a single entry.
	/// </summary>
	public sealed class BuildingRegionEvents {
		public Dictionary<BuildingRegion, HashSet<BaseObject>> addedOnRegion { get; private set; }
		public Dictionary<BuildingRegion, HashSet<BaseObject>> removedOnRegion { get; private set; }

		public bool changedFocus { get; private set; }
		public BuildingRegion removedFocus { get; private set; }
		public BuildingRegion hasFocused { get; private set; }

		public BuildingRegionEvents() {
			addedOnRegion = new Dictionary<BuildingRegion, HashSet<BaseObject>>();
			removedOnRegion = new Dictionary<BuildingRegion, HashSet<BaseObject>>();
		}

		public void OnAddONRegion(BaseObject baseObject, BuildingRegion region) {
			TryAddOnBaseObjectEvent(baseObject, region, addedOnRegion);
		}

		public void OnRemovedOnRegion(BaseObject baseObject, BuildingRegion region) {
			TryAddOnBaseObjectEvent(baseObject, region, removedOnRegion);
		}

		/// <summary>
		/// Creates a region's set on first use, so a region appears as a key only once something
		/// has been recorded for it. A null object or region is logged and dropped.
		/// </summary>
		private static void TryAddOnBaseObjectEvent(BaseObject baseObject, BuildingRegion region, Dictionary<BuildingRegion, HashSet<BaseObject>> changeEvents) {
			if (baseObject == null || region == null) {
				Utils.LogWarning("Null object or regions are invalid change events on Building region");
				return;
			}

			HashSet<BaseObject> objects = null;
			if (!changeEvents.TryGetValue(region, out objects)) {
				objects = new HashSet<BaseObject>();
				changeEvents.Add(region, objects);
			}
			objects.Add(baseObject);
		}

		/// <summary>
		/// Only the latest focus change survives until the next clear; two calls before a clear
		/// keep the second pair.
		/// </summary>
		public void Focus(BuildingRegion previous, BuildingRegion current) {
			removedFocus = previous;
			hasFocused = current;
			changedFocus = true;
		}


		//
		//  Call Backs
		//

		public void OnChangeScene() => ClearRegionEvents();

		public void OnLateUpdate() => ClearRegionEvents();

		/// <summary>
		/// Empties both maps and resets the focus fields. It is reached from both the scene-change
		/// and the late-update callbacks.
		/// </summary>
		private void ClearRegionEvents() {
			addedOnRegion.Clear();
			removedOnRegion.Clear();

			changedFocus = false;
			hasFocused = removedFocus = null;
		}
	}

	public class RegionController : MonoBehaviour, RegionUIView.UIEvents {

		public BuildingRegion current { get; private set; }
		public BuildingRegionEvents events { get; private set; }

		public void OnChangeFocus(string name) {
			Debug.Log("Change Focus: " + name);
			ChangeFocus(name);
		}

		/// <summary>
		/// Find can return null for an unknown name; focus is then cleared, and the event records
		/// the previous region as losing focus.
		/// </summary>
		public void ChangeFocus(string name) {
			var region = BuildingRegion.Find(name);
			events.Focus(current, region);
			current = region;
		}

		public void OnChangeRegionLink(string name) {
			Debug.Log("Change Link: " + name);
			var region = BuildingRegion.Find(name);
			if (region == null) {
				return;
			}
			// Links every selected object to the region before the applied names are rebuilt from
			// the selection, so the view lists the new link.
			foreach (var o in selectedObjects) {
				region.Add(o);
			}

			var appliedRegions = GetAppliedRegionFromSelection();
			view.RefreshAppliedRegions(appliedRegions);
			RefreshRegionHighlight();
		}

		public void OnAppliedRegionRemoved(string name) {
			Debug.Log("Remove Links on selected: " + name);
			var region = BuildingRegion.Find(name);
			if(region == null) {
				return;
			}

			foreach (var o in selectedObjects) {
				region.Remove(o);
			}

			var appliedRegions = GetAppliedRegionFromSelection();
			view.RefreshAppliedRegions(appliedRegions);
			RefreshRegionHighlight();
		}

		public void OnRemoveAllRegionLink() {
			foreach (var o in selectedObjects) {
				o.ClearRegions();
			}
			view.RemoveAppliedRegions();
		}

		/// <summary>
		/// FindOrCreate on the old name means renaming a name that does not exist creates it first.
		/// The index is looked up by the new name after the rename so the dropdown selects the
		/// renamed entry. The renamed region becomes current without recording a focus event.
		/// </summary>
		public void OnEditRegion(string previous, string current) {
			Debug.Log("Edit Region: " + previous + " -> " + current);

			var region = BuildingRegion.FindOrCreate(previous);
			region.name = current;

			var index = BuildingRegion.FindIndex(current);
			view.RefreshFocusedRegionOptions(BuildingRegion.regionNames, index);
			this.current = region;
		}

		public void OnDeleteRegion(string name) {
			Debug.Log("Delete Region: " + name);
			var region = BuildingRegion.Find(name);
			if (region == null) {
				return;
			}
			BuildingRegion.Delete(region);
			view.RefreshFocusedRegionOptions(BuildingRegion.regionNames);
		}

		/// <summary>
		/// Returns early on an existing name, so no duplicate region is created; otherwise the new
		/// region is selected in the dropdown and made current.
		/// </summary>
		public void OnNewRegion(string name) {
			Debug.Log("New Region: " + name);
			if(BuildingRegion.Find(name) != null) {
				return;
			}
			var reg = BuildingRegion.FindOrCreate(name);
			var index = BuildingRegion.FindIndex(name);
			view.RefreshFocusedRegionOptions(BuildingRegion.regionNames, index);
			current = reg;
		}

		private RegionUIView view;
		private SceneElement elements;
		private Vectrosity.VectorLine outline;

		/// <summary>
		/// The view must be found before it is given this listener. The outline must exist before
		/// EnableView, because EnableView sets outline.active. The outline is a discrete line, so
		/// its points are read in pairs as separate segments.
		/// </summary>
		private void Awake() {
			view = FindObjectOfType<RegionUIView>();
			view.SetListener(this);
			events = new BuildingRegionEvents();
			outline = new Vectrosity.VectorLine("RegionOutline", new List<Vector3>(), 1, Vectrosity.LineType.Discrete);
			outline.texture = Walkthrough2D.CreateEmptyOpeningRepresentation.dashTexture;
			outline.continuousTexture = true;
			outline.textureScale = 8;
			EnableView(false);
			view.transform.localScale = Vector3.one;
			outline.active = false;
		}

		private List<BaseObject> selectedObjects = new List<BaseObject>();

		/// <summary>
		/// A null set leaves the previous selection untouched. Otherwise the selection list is
		/// replaced, the link options are rebuilt with the names of regions already applied, and
		/// the outline is redrawn.
		/// </summary>
		public void EvaluateSelectedElements(HashSet<SceneElement> sceneElement) {
			if(sceneElement == null) {
				return;
			}
			selectedObjects.Clear();
			var resultObjects = sceneElement.GetAllBaseObject();
			selectedObjects.AddRange(resultObjects);
			var appliedRegions = GetAppliedRegionFromSelection();
			view.RefreshLinkedRegionOptions(BuildingRegion.regionNames, appliedRegions);
			RefreshRegionHighlight();
		}

		/// <summary>
		/// Draws only along walls that lie on the current storey, belong to a region of some
		/// selected object, and separate a room inside those regions from one outside.
		/// </summary>
		private void RefreshRegionHighlight() {

			evaluatedRegion.Clear();
			foreach (var o in selectedObjects) {
				if(o == null) {
					continue;
				}
				var appliedReg = o.GetRegions();
				if (appliedReg != null) {
					evaluatedRegion.AddRange(appliedReg);
				}
			}

			var storey = MainSystem.shared.currentStorey;
			if(storey == null) {
				Utils.LogWarning("Unable to draw highlight without current storey");
				return;
			}

			var regions = evaluatedRegion.ToArray();

			var vectorLine = new List<Vector3>();
			// Records walls already handled, since a wall listed by several regions would
			// otherwise be traced more than once.
			var addedVectors = new HashSet<Wall>();
			var outlineVec = new List<Vector3>();
			foreach(var region in regions) {
				foreach(var o in region.objects) {
					if(o == null) {
						continue;
					}
					var wall = o as Wall;
					if (wall == null) {
						continue;
					}

					if (MainSystem.shared.currentStorey != wall.storey) {
						continue;
					}

					if (addedVectors.Contains(wall)) {
						// we already addded this wall vector
						continue;
					}
					var vecs = wall.wallVecs;
					var v1 = vecs[0];
					var v2 = vecs[1];
					var v1Internal = v1.room.floorAreaMesh.areaDependency.HasRegion(regions);
					var v2Internal = v2.room.floorAreaMesh.areaDependency.HasRegion(regions);

					if(v1Internal && v2Internal) {
						// both rooms are internal no need to add to the highlight
						continue;
					}

					// When only one side's room lies in a region, that side is traced; when
					// neither does, v2 is used.
					var content = v1Internal ? v1 : v2;

					var start = wall.StoreySpaceToParametric(content.offsetStartPt);
					var end = wall.StoreySpaceToParametric(content.offsetEndPt);
					var mid = wall.StoreySpaceToParametric(content.offsetMidPt);
					var sign = Mathf.Sign(mid.z);
					// Swapping keeps start before end along the wall so the InverseLerp range
					// below runs forward; e.g. on a 4 unit wall, x values 3 and 1 give the
					// fractions 0.25 to 0.75.
					if (start.x > end.x) {
						Utils.Swap(ref start, ref end);
					}
					// Pushes the outline past the wall face: a 0.2 thick wall gives 0.1 + 0.15 =
					// 0.25 from the curve.
					float offset = wall.thickness / 2.0f + 0.15f;
					outlineVec.Clear();
					content.curve.GetOutline(outlineVec, IncludeEnds.Both,
						offset,
						0, 
						Mathf.InverseLerp(0, wall.Length(), start.x),
						Mathf.InverseLerp(0, wall.Length(), end.x), 
						0, 
						float.MaxValue, 64, 5, null);
					
					if(outlineVec.Count > 1) {
						// Curves return a polyline, but the discrete line draws pairs, so each
						// inner point is duplicated: a, b, c, d becomes a, b, b, c, c, d, i.e. the
						// segments ab, bc and cd. Iterating backwards keeps each insert index
						// valid against the copied array.
						if (content.curve.IsCurved()) {
							var outlineArr = outlineVec.ToArray();
							for (int i = outlineArr.Length - 2; i >= 1; --i) {
								outlineVec.Insert(i, outlineArr[i]);
							}
						}

						// reduce a count if it is odd
						// since we need to duplicate every vertex excepts the start and end
						var count = outlineVec.Count;
						if (count % 2 != 0) {
							outlineVec.RemoveAt(count - 1);
						}

						// merge the list
						vectorLine.AddRange(outlineVec);
					}
					// we are done don't need to compute again for the wall
					addedVectors.Add(wall);
				}
			}

			// Places every point 0.1 below the storey elevation.
			Utils.BatchSetY(vectorLine, storey.GetElevation() - 0.1f);

			outline.points3 = vectorLine;
			outline.color = new Color32(144, 238, 144, 255);
			outline.layer = UnityLayer.Sketch;
			outline.lineWidth = MainSystem.sketch.structure.mainCamera.WorldToPixel() * 0.1f;
			outline.joins = Vectrosity.Joins.Weld;
			var currentCam = Vectrosity.VectorLine.Camera3D;
			// The Vectrosity 3D camera is switched to the sketch camera only for this draw and
			// restored afterwards.
			Vectrosity.VectorLine.SetCamera3D(MainSystem.sketch.structure.mainCamera);
			outline.Draw3D();
			Vectrosity.VectorLine.SetCamera3D(currentCam);
		}

		private Vector2 GetExternalJointOffset(WallJoint joint, out float offset) {
			WallVec wallVector = null;
			int index = 0;
			offset = 0;
			var averageDir = Vector2.zero;
			while ((wallVector = joint.ForEachWallVec(wallVector)) != null) {
				var dir = Vector2.zero;
				if (!wallVector.room.isInterior) {
					dir = wallVector.GetNormalUncurved2D();
				} else {
					dir = wallVector.otherWay.GetNormalUncurved2D();
				}
				var w = wallVector.wall;
				offset = Mathf.Max(offset, w.thickness + 0.2f);
				if (w.IsCurved()) {
					offset += w.GetMainRadius();
				}
				averageDir += dir.normalized;
				index++;

			}
			return averageDir / index;
		}

		/// <summary>
		/// Names come from the shared set, so a region linked to several selected objects is listed
		/// once, in HashSet enumeration order.
		/// </summary>
		private string[] GetAppliedRegionFromSelection() {
			evaluatedRegion.Clear();
			foreach (var o in selectedObjects) {
				if (o == null) {
					continue;
				}
				var appliedReg = o.GetRegions();
				if (appliedReg != null) {
					evaluatedRegion.AddRange(appliedReg);
				}
			}

			var resultArr = new string[evaluatedRegion.Count];

			int i = 0;
			foreach (var r in evaluatedRegion) {
				resultArr[i] = r.name;
				++i;
			}

			return resultArr;
		}

		public void OnChangeScene() {
			view.ResetRegionOptions();
			events.OnChangeScene();
		}

		/// <summary>
		/// Does nothing when building regions are turned off in user prefs. A selection change
		/// triggers a full re-evaluation only while something is selected. The event buffer is
		/// cleared last, after this method's own work.
		/// </summary>
		public void OnLateUpdate() {
			if(!CanUseBuildingRegion()) {
				return;
			}
			// evaluate outline
			var b1 = SceneTrackers.currentSelected.Count > 0;
			view.EnableLinkOptions(b1);
			outline.active = b1;

			var b2 = SceneTrackers.hasSelected.Count > 0;
			var b3 = SceneTrackers.deselected.Count > 0;

			if(b1 && (b2 || b3)) {
				EvaluateSelectedElements(SceneTrackers.currentSelected);
			}

			// if the elements are moving
			if (SceneTrackers.HasMovingElement) {
				RefreshRegionHighlight();
			}

			events.OnLateUpdate();
		}

		public void EnableView(bool state) {
			state = CanUseBuildingRegion(state);
			view.gameObject.SetActive(state);
			outline.active = state;
		}

		/// <summary>
		/// With no prefs, the intent is returned as is; with prefs, both must be true. For example,
		/// EnableView(true) with showBuildingRegion off yields false.
		/// </summary>
		public static bool CanUseBuildingRegion(bool canUseIntent = true) {
			// if the prefs is null, use the intent, else rely on canUseIntent & prefs value
			return MainSystem.userPrefs == null ? canUseIntent : canUseIntent && MainSystem.userPrefs.showBuildingRegion;
		}

		private void ToggleView() {
			var currState = !view.gameObject.activeInHierarchy;
			EnableView(currState);
		}

		private static RegionController regionController => MainSystem.buildingRegion;
		/// <summary>
		/// Adds the room to the focused region of the controller held by MainSystem; with no
		/// controller or no focused region, nothing happens.
		/// </summary>
		public static void TryAddCurrentRoom(ArchRoom baseObject) {

			if (regionController == null) {
				return;
			}
			var region = regionController.current;
			if (region == null) {
				return;
			}
			region.Add(baseObject);
		}

		public static void UpdateAvailableRegionOption() {
			if(regionController == null) {
				return;
			}
			regionController.view.RefreshFocusedRegionOptions(BuildingRegion.regionNames);
		}

		/// <summary>
		/// Static, so it is shared by every controller. RefreshRegionHighlight and
		/// GetAppliedRegionFromSelection each clear and refill it.
		/// </summary>
		private static HashSet<BuildingRegion> evaluatedRegion = new HashSet<BuildingRegion>();

		/// <summary>
		/// Tab flips the view based on activeInHierarchy, but EnableView still keeps it hidden when
		/// prefs disable regions.
		/// </summary>
		private void LateUpdate() {
			if (Input.GetKeyDown(KeyCode.Tab)) {
				ToggleView();
			}
		}
	}

}
