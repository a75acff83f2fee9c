/*
 * Per-frame sketch steps. UpdateDeselectObjectsFlags clears the sketch selection when a touch
 * begins over UI, unless a UI object under the pointer is exempt. HandleGhostStoreys keeps ghost
 * wall views in step with the GhostStorey's added, removed and updated lists and with the scene's
 * destroyed elements. UpdateHelpLines creates the help-line pool on generate and redraws it on
 * update.
 */
using System.Collections.Generic;
using UnityEngine;
using Walkthrough2D.Preview;
using UnityEngine.EventSystems;

namespace Walkthrough2D.Sketch
{
    public class UpdateDeselectObjectsFlags : IUpdateWalkthrough2D
    {
        private SketchStructure _sketchStructure;

        public void Update(W2DStructure structure)
        {
            // The structure is cast on each call and the field is reset to null afterwards, so
            // nothing is held between frames.
            _sketchStructure = structure as SketchStructure;
            if (ApexTouch.touchBegan || ApexTouch.touchBegan2)
            {
                // A touch that starts over UI deselects, except when any UI hit under the pointer
                // is exempt.
                if (CameraController.self.IsOverUI() && !ArePointerUIGameObjectsExempted())
                {
                    _sketchStructure.ClearSelectedObjects();
                }
            }
            _sketchStructure = null;
        }

        private bool ArePointerUIGameObjectsExempted()
        {
            GameObject[] rayGameObject = GetCurrentUIEventSystemPointerGameObjects();

            // No hits gives null, which counts as not exempt.
            if (rayGameObject == null)
                return false;

            for (int i = 0, iLen = rayGameObject.Length; i < iLen; i++)
            {
                if (IsPointerUIGameObjectExempted(rayGameObject[i]))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsPointerUIGameObjectExempted(GameObject go)
        {
            var exemptedLayers = LayerMask.GetMask("Dimension", "OSK", "SketchDeselectExempted");
            // The layer test checks that the object's layer bit is already in the mask. For layer
            // 5, OR-ing in 1<<5 leaves the mask unchanged only if bit 5 was set.
            return go.GetComponentInParent<SelectionMenuManager>() || exemptedLayers == (exemptedLayers | (1 << go.layer))
                || go.GetComponentInParent<RegionUIView>();
        }

        private GameObject[] GetCurrentUIEventSystemPointerGameObjects()
        {
            PointerEventData pointerEventData = new PointerEventData(UnityEngine.EventSystems.EventSystem.current);
            pointerEventData.position = Input.mousePosition;
            List<RaycastResult> results = new List<RaycastResult>();
            UnityEngine.EventSystems.EventSystem.current.RaycastAll(pointerEventData, results);

            GameObject[] rayGameObjects = null;

            // If the mouse-position raycast finds nothing, every active touch is raycast against
            // newCanvasGr, with all hits going into the same list.
            if (results.Count == 0)
            {
                for (int i = 0; i < Input.touchCount; i++)
                {
                    var touch = Input.GetTouch(i);

                    PointerEventData pointerData = new PointerEventData(null);
                    pointerData.position = touch.position;
                    CameraController.self.newCanvasGr.Raycast(pointerData, results);
                }
            }

            if (results.Count > 0)
            {
                // Hit objects are copied in raycast order, and an empty result leaves the array
                // null.
                rayGameObjects = new GameObject[results.Count];
                for (int i = 0; i < results.Count; i++)
                {
                    rayGameObjects[i] = results[i].gameObject;
                }
            }

            return rayGameObjects;
        }
    }

    public class HandleGhostStoreys : IGenerateWalkthrough2D, IUpdateWalkthrough2D, ICleanWalkthrough2D
    {
        /// <summary>
        /// sketch is cast once and kept, while ghostTarget is refreshed from it on every update.
        /// </summary>
        private SketchStructure sketch;
        private GhostStorey ghostTarget;

        void IUpdateWalkthrough2D.Update(W2DStructure structure)
        {
            // Once sketch is set the cast is skipped. While the cast fails, the update returns
            // early.
            if (sketch == null && !structure.TryCast(structure, out sketch)) return;

            ghostTarget = sketch.ghostStorey;

            // Walls whose scene elements were destroyed leave the ghost first. Then added storeys
            // and walls get views, removed ones are torn down and updated walls are refreshed.
            // ClearState runs last, after every list has been read.
            RemoveGhostedElements();

            HandleAddedElements();

            HandleRemovedElements(ghostTarget);

            foreach (var ghostWall in ghostTarget.updatedWalls)
            {
                WallReference.UpdateWallReference(ghostWall);
            }

            ghostTarget.ClearState();
        }

        private void RemoveGhostedElements()
        {
            if (SceneTrackers.destroyed.Count < 1) return;

            foreach (var sceneElement in SceneTrackers.destroyed)
            {
                // Only destroyed elements that are both ghosted and walls are removed from the
                // ghost.
                if (sceneElement.IsGhosted && sceneElement.IsWall)
                {
                    ghostTarget.RemoveWall(sceneElement.wall);
                }
            }
        }

        void ICleanWalkthrough2D.Clean(W2DStructure structure)
        {
            SketchStructure sketch;

            if (structure.TryCast(structure, out sketch))
            {
                // ghostTarget is set only by an update that got past the cast, so a structure that
                // never updated skips this cleanup.
                if (ghostTarget != null)
                {
                    ghostTarget.RemoveCurrentStorey();
                    // Removal lists are processed after RemoveCurrentStorey and before Clean,
                    // using the sketch's current ghost storey.
                    HandleRemovedElements(sketch.ghostStorey);
                    ghostTarget.Clean();
                }
            }
            else
            {
                Utils.LogError("Unable to Cleanup the Ghost Storey Due to wrong supported mode");
            }
        }

        private void HandleAddedElements()
        {
            // Every wall of each newly added storey goes to AddWall before the added-walls list is
            // read.
            foreach (var storeyRef in ghostTarget.storeys.addedItems)
            {
                GeneratateWallReferences(storeyRef);
            }

            foreach (var wallReference in ghostTarget.walls.addedItems)
            {
                this.AddWallView(wallReference);
            }
        }

        private static void HandleRemovedElements(GhostStorey ghostStorey)
        {
            foreach (var storeyRef in ghostStorey.storeys.removeItem)
            {
                RemoveWallReferences(storeyRef, ghostStorey);
            }

            foreach (var wallRef in ghostStorey.walls.removeItem)
            {
                // The ghosted flag is cleared before the reference is destroyed.
                wallRef.element.SetIsGhosted(false);
                wallRef.Destroy();
            }
        }

        private void AddWallView(WallReference wallReference)
        {
            WallReference.CreateFullWallViews(wallReference, sketch.wallGhostsHolder.transform);
            // All ghost walls share WallReference.sharedGhostMaterial on their 2D visible mesh.
            wallReference.wall2D.visible.meshRenderer.sharedMaterial = WallReference.sharedGhostMaterial;
            wallReference.element.SetIsGhosted(true);
        }

        private void GeneratateWallReferences(StoreyReference storeyRef)
        {
            // Walks the storey's wall chain from firstWall until nextWall is null, so a storey
            // without walls adds nothing.
            for (Wall currWall = storeyRef.storey.firstWall; currWall != null; currWall = currWall.nextWall)
            {
                ghostTarget.AddWall(currWall);
            }
        }

        private static void RemoveWallReferences(StoreyReference storeyRef, GhostStorey ghostStorey)
        {
            for (Wall currWall = storeyRef.storey.firstWall; currWall != null; currWall = currWall.nextWall)
            {
                ghostStorey.RemoveWall(currWall);
            }
        }

        /// <summary>
        /// Nothing is set up at generate time; the work happens in Update and Clean.
        /// </summary>
        void IGenerateWalkthrough2D.Generate(W2DStructure structure)
        {
        }
    }

    public class UpdateHelpLines : IUpdateWalkthrough2D, IGenerateWalkthrough2D
    {
        private SketchStructure _sketcher;
        public void Generate(W2DStructure structure)
        {
            _sketcher = structure as SketchStructure;

            // Generate must run before Update, which redraws this pool.
            _sketcher.helpLinesPool = new HelpLinesPool(_sketcher.camera.unityCamera);
        }

        public void Update(W2DStructure structure)
        {
            _sketcher = structure as SketchStructure;

            // Redraws on every update regardless of isHelpLinesDirty, then clears the flag.
            _sketcher.helpLinesPool.Redraw();
            _sketcher.isHelpLinesDirty = false;

            _sketcher = null;
        }
    }
}
