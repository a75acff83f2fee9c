/*
 * Prepares sketch-mode state when the 2D sketch walkthrough is generated and undoes its UI side
 * when it is cleaned. Generate resets input, wall creation state and the selection collections,
 * and disables the room menu and minimap toggle. Clean clears the selection, ghost storey and
 * dimension labels, re-enables the room menu, places the 3D camera looking straight down over the
 * sketch camera, and stores the current storey's bounds on the structure.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.Sketch
{
	public class InitialSketchSetup : IGenerateWalkthrough2D, ICleanWalkthrough2D
	{
		SketchStructure sketcher;

		public void Generate (W2DStructure structure)
		{
			sketcher = structure as SketchStructure;
			// A fresh InputState on each entry, so no click state carries over from a previous
			// session.
			sketcher.input = new InputState ();
			sketcher.createWallState = CreateWallState.emptyWall;
			Toolbar.roomMenu.SetInteractable (false);
			CameraController.self.bottomUIController.SetMinimapToggleValueNoListener (false);
			SelectionMenuManager.Instance.RemoveAllDelegates ();
			InitializeSelection ();
		}

		private void InitializeSelection()
		{
			sketcher.currentSelection = SketchSelections.move;
			sketcher.isSelectedObjectDirty = false;
			sketcher.showCurvingHandleWidget = false;
			sketcher.isHelpLinesDirty = false;
			// New lists rather than cleared ones; code still holding the old lists keeps the old
			// contents.
			sketcher.widgets = new List<Widget> ();
			sketcher.droppables = new List<MenuDroppable> ();
			sketcher.roomDimensions = new List<RoomDimensions> ();
			sketcher.ghostStorey = new GhostStorey ();
		}

		public void Clean(W2DStructure structure)
		{
			sketcher = structure as SketchStructure;
			sketcher.ClearSelectedObjects ();
			if (sketcher.ghostStorey != null)
				sketcher.ghostStorey.Clean ();

			CleanDimensions ();

			SelectionMenuDelegate3D.Instance.Setup ();
			Toolbar.roomMenu.SetInteractable (true); 
			ApplyW2DCameraTo3DCamera (structure);
			CheckBayWindowBoundsOnCurrentStorey(structure);
		}

		public static void ApplyW2DCameraTo3DCamera(W2DStructure structure)
		{
			// Does nothing unless both the sketch camera and the wall holder exist. The y position
			// comes from the sketch camera and the current storey's ceiling elevation, x and z are
			// copied from the sketch camera, and the 90 degree pitch points the 3D camera straight
			// down.
			if (structure.camera != null && structure.wallHolder != null)
			{
				CameraController cameraController = CameraController.self;
				float newCamYPos = MmCamera.GetCameraYPositionFromOrthographicSize (structure.camera.unityCamera, cameraController.currentStorey.GetCeilingElevation ());
				Vector3 camPos = structure.camera.position;
				camPos.y = newCamYPos;
				cameraController.transform.position = camPos;
				cameraController.transform.eulerAngles = new Vector3 (90f, 0f, 0f);
			}
		}

		private void CleanDimensions()
		{
			foreach (Transform child in CameraController.self.dimensionsPanel.transform) {
				// Destroy is deferred to the end of the frame, so children are not removed from
				// the transform while it is being iterated.
				MonoBehaviour.Destroy (child.gameObject);
			}
			CameraController.self.dimensionEditHandler.Clean ();
			CameraController.self.dimensionsPanel.SetActive (false);
		}

		public static void CheckBayWindowBoundsOnCurrentStorey(W2DStructure structure)
		{
			CameraController cameraController = CameraController.self;

			if(cameraController.currentStorey != null)
			{
				Bounds totalBounds = Utils.GetTotalBounds(cameraController.currentStorey.transform);
				// A negative-infinity centre x is taken to mean no bounds were found under the
				// storey, and the controller's default storey bounds are used instead.
				if (totalBounds.center.x == float.NegativeInfinity) {
					totalBounds = CameraController.self.DefaultStoreyBounds ();
				}
				structure.storey3DBounds = totalBounds;
			}
		}
	}
}
