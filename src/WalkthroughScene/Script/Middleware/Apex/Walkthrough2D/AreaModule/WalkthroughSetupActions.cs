/*
 * Defines the steps that switch into and out of the 2D area view, and two sources that hand out
 * area meshes for updating. InitialSetup.Generate locks the room and object menus, turns off the
 * minimap toggle and removes selection delegates. For an AreaModuleStructure it also builds a
 * fresh highlighter, element set and tracking sets; its Clean restores the menus, selection setup,
 * camera and undo buttons. AnimationTransition moves the camera to the structure's aerial position
 * and turns the 2D view on only in the callback run after the move. DefaultSource and
 * WallVecSource implement IUpdateMeshSource, each checking in IsValid that its mesh can still be
 * fetched.
 */
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public class InitialSetup : IGenerateWalkthrough2D, ICleanWalkthrough2D
    {
        void ICleanWalkthrough2D.Clean(W2DStructure structure)
        {
            SelectionMenuDelegate3D.Instance.Setup();
            Toolbar.roomMenu.SetInteractable(true);
            Toolbar.placeObjectsMenu.SetInteractable(true);
            Walkthrough2D.Sketch.InitialSketchSetup.ApplyW2DCameraTo3DCamera(structure);
            Walkthrough2D.Sketch.InitialSketchSetup.CheckBayWindowBoundsOnCurrentStorey(structure);
			UndoManager.instance.ShowUndoRedoButtons(true);
		}

        void IGenerateWalkthrough2D.Generate(W2DStructure structure)
        {
			structure.input = new InputState();
			Toolbar.roomMenu.SetInteractable(false);
            Toolbar.placeObjectsMenu.SetInteractable(false);
			MainSystem.shared.bottomUIController.SetMinimapToggleValueNoListener(false);
			SelectionMenuManager.Instance.RemoveAllDelegates();
			// Structures that are not AreaModuleStructure only get the shared UI changes above.
			AreaModuleStructure areaStructure = structure as AreaModuleStructure;
			if(areaStructure == null)
			{
				return;
			}

			// The highlighter is made first because Area2DElements takes it as an argument.
			areaStructure.highlighter2D = new HighlightedAreas();
			areaStructure.elements = new Area2DElements(areaStructure, areaStructure.highlighter2D);
			areaStructure.hasShowHighlight = new System.Collections.Generic.HashSet<AreaHighlight>();
			areaStructure.hasHideHighlight = new System.Collections.Generic.HashSet<AreaHighlight>();
			areaStructure.needEntryUpdates = new System.Collections.Generic.HashSet<AreaGroup>();
		}
    }

    public class AnimationTransition : IGenerateWalkthrough2D, ICleanWalkthrough2D
    {
        void IGenerateWalkthrough2D.Generate(W2DStructure structure)
        {
            CameraController cameraController = MainSystem.shared;

            AreaModuleStructure area = structure as AreaModuleStructure;
            area.isActive = false;
            area.globalHolder.SetActive(false);
            cameraController.minimap.DoMinimapToggle(false);
            // The storey is re-shown only when the transition did not start while the view was
            // active.
            if (!area.isTransitioningWhileActive)
            {
                cameraController.ShowStorey(cameraController.currentStorey, true, false);
            }
            cameraController.bottomUIController.Show(false);
            cameraController.UpdateAerialOrWalkthroughMode();
            Storey currentStorey = cameraController.currentStorey;
            Vector3 holderPos = area.aerialViewPos;
            area.isTransitioning = true;
            // Runs after the camera move ends. It shows the 2D UI and camera, deactivates the 3D
            // camera object, marks the structure active, ends the transition and turns the lights
            // off.
            CameraController.StandingAtCallback afterTransition = () =>
                {
                    MainSystem.area2D.ShowUI(true);
                    structure.globalHolder.SetActive(true);
                    structure.camera.unityCamera.enabled = true;
                    MainSystem.shared.mCamera.gameObject.SetActive(false);
                    structure.globalHolder.SetActive(true);
                    structure.isActive = true;
                    area.isTransitioning = false;
                    W2DController.EnableLights(false);
                };
            bool doAnimation = area.isTransitionAnimated;

            // Zero when the transition is not animated. Example: aerial y = 20 and camera y = 10
            // give |20 - 10| / 20 = 0.5, so Lerp(0.5, 1.5, 0.5) = 1.0. Mathf.Lerp clamps its
            // factor, so the value stays between 0.5 and 1.5.
            float transitionLookDownTime = 0f;
            if (doAnimation)
            {
                float maxTransitionTime = 1.5f;
                transitionLookDownTime = Mathf.Lerp(0.5f, maxTransitionTime,
                    Mathf.Abs(holderPos.y - cameraController.transform.position.y) / holderPos.y);
            }

            cameraController.StandAtLite(holderPos, 90, 0, transitionLookDownTime, afterTransition);
        }

        /// <summary>
        /// Turns the building, the 3D camera and the bottom UI back on, and hides the 2D area UI.
        /// </summary>
        void ICleanWalkthrough2D.Clean(W2DStructure structure)
        {
            CameraController cameraController = MainSystem.shared;
            cameraController.building.SetActive(true);
            cameraController.mCamera.gameObject.SetActive(true);
            cameraController.bottomUIController.Show(true);
            MainSystem.area2D.ShowUI(false);
        }
    }

    class DefaultSource : IUpdateMeshSource
    {
        AreaMesh source;
        HasChangedInternalRooms hasChangedRoom;

        public DefaultSource(AreaMesh source, HasChangedInternalRooms hasChangedRoom)
        {
            this.source = source;
            this.hasChangedRoom = hasChangedRoom;
        }

        public AreaMesh Get()
        {
            return source;
        }

        public bool IsValid()
        {
            // With no room-change check given, the room counts as valid. The source must also pass
            // Unity's bool check.
            bool isRoomValid = (hasChangedRoom == null ? true : hasChangedRoom.IsTrue());
            return source && isRoomValid;
        }
    }

    class WallVecSource : IUpdateMeshSource
    {
        WallVec wallVec;

        public WallVecSource(WallVec wallvec)
        {
            this.wallVec = wallvec;
        }

        /// <summary>
        /// Reads wallSide on each call, so it follows the wall vector's current side. IsValid
        /// checks that the side and mesh exist before this is used.
        /// </summary>
        public AreaMesh Get()
        {
            return wallVec.wallSide.areaMesh;
        }

        public bool IsValid()
        {
            return wallVec.wallSide != null && wallVec.wallSide.areaMesh;
        }
    }
}
