/*
 * Runs the sketch 2D view. It supplies the ordered generators that build the view and the ordered
 * runners for updates, and it can swap both for an opening-creation mode. Wall edits are batched:
 * AddUpdatedWalls collects walls, and PostDrawUpdate leads to UpdateWallAndOpening. That method
 * refreshes the batched walls and their highlights, reapplies layers, updates opening references,
 * fires a one-shot callback and empties the batch. The updateOpening flag decides when the wall
 * refresh and the opening updates happen. Show handles the zoom button, the first-view hint and 2D
 * antialiasing around the base Show.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.Sketch {
    public class SketchController : W2DController<SketchStructure>
    {

        public bool isTransitioning => structure.isTransitioning;
        /// <summary>
        /// Both values are read live from structure; hasMultiSelect is true for two or more
        /// selected objects.
        /// </summary>
        public bool hasMultiSelect => structure.selectedObjects.Count > 1;
        public ZoomButton zoomButton { get; private set; }

        protected override IGenerateWalkthrough2D[] OnAdditionalGenerators()
        {
            // The list is in build order: camera, holders and references first, then
            // representations, selectables and drawings, then setLayers after everything it must
            // reach, and the transition last. setLayers is the field instance, which
            // UpdateWallAndOpening also uses.
            return new IGenerateWalkthrough2D[] {
                new InitialSketchSetup(),
                new CleanStructure(),
                new CreateCamera("Sketch-Camera", UnityLayer.Sketch, UnityLayer.WidgetMask | UnityLayer.DimensionMask),
                new GetSurfaceReferences("Sketch"),
                new CreateHolders("Sketch-Holder", true, true),
                new SetupSketchCamera(),
                new GetOpeningReferences(),
                new UpdateHelpLines(),

                new SetScaleFactor(),
                new SetupGlobalHolderChildren(false),
                new CreateRoomLabels(false),
                new DrawMiscSpace(null),
                new CreateEmptyOpeningRepresentation(),
                new CreateDoorRepresentations(),
                new CreateWindowRepresentations(true),
                new GenerateSelectables(),
                new CreateAndDestroyDimensions(),
                new CreateNotes(), 
                new DrawStairs(true),
                new DrawObject2D(true),
                new HandleGhostStoreys(),

                setLayers,
                new AnimationTransition()

            };
        }
        
        protected override IUpdateWalkthrough2D[] OnAdditionalRunners()
        {
            // The list is in run order: input state is set before selectables and selection are
            // read, moving and wall updates come before layers, zoom and pan, and help lines and
            // value watching come last. RemoveInvalidReference is listed twice.
            return new IUpdateWalkthrough2D[] {
                new RemoveInvalidReference(),
                new UpdateDeselectObjectsFlags(),
                new SetInputState(),
                new OverrideClickOverUI(),
                new GetInputSelectableReferences(),
                new DrawWalls(), 
                new GetSelectedObjects(),
                new CloseOpenedToolbarMenu(),
                new DeleteSelected(),
                new UpdateForRoomChanges(),
                new OnSelectedText(),
                new SelectAndDeselectObjects(),
                new CreateNotes(), 
                new UpdateUIDraggedNotes(),
                new MoveSelectedObjects(),
                new UpdateForWallChanges(),
                new DrawStairs(true),
                new DrawObject2D(true),
                new DragDroppables(),
                new HandleGhostStoreys(),

                new SetAllLayers(UnityLayer.Sketch, UnityLayer.Dimension),
                new SetScaleFactor(),
                new SetPinchZoomPanState(),
                new SetZoomPanState(),
                new ApplyPanAndZoomOnCamera(),
                new DrawMiscSpace(null),
                new UpdateProceduralViews(),
                new RemoveInvalidReference(),
                new GenerateRoomDimensions(),
                new UpdateSelectionAccordion(),
                new HandleWidgetShowing(),
                new Resize2DObjectsAndStairs(), //This was originally handled by UpdateNotesAndObject2D.
                new UpdateSelectedRoomLabelEditInputField(),
                new UpdateHelpLines(),
                new WatchSketchValues(),
            };
        }

        protected override void InitializeStructure()
        {
            base.InitializeStructure();
            // Clears the flag after base initialization, so the first wall batch waits for the end
            // of frame.
            UpdateOpening(false);
        }

        /// <summary>
        /// Walls reported since the last UpdateWallAndOpening; the set keeps each wall once.
        /// </summary>
        HashSet<Wall> updatedWalls = new HashSet<Wall>();
        /// <summary>
        /// A separate instance from the one in the runner list, called directly by
        /// UpdateWallAndOpening.
        /// </summary>
        UpdateForWallChanges wallChanges = new UpdateForWallChanges();
        SetAllLayers setLayers = new SetAllLayers(UnityLayer.Sketch, UnityLayer.Dimension);

        /// <summary>
        /// The scene tracker is marked on every call. The batch and the ghost storey are updated
        /// only while the structure is active, and only the first time a wall is reported in a
        /// batch. Example: reporting wall A twice before UpdateWallAndOpening updates the ghost
        /// storey for A once.
        /// </summary>
        public void AddUpdatedWalls(Wall wall) {
            SceneTrackers.ForUpdate(SceneTrackers.GetWall(wall));
            if(structure.isActive && !updatedWalls.Contains(wall)) {
                updatedWalls.Add(wall);
                
                structure.ghostStorey.UpdateWall(wall);
            }
        }

        /// <summary>
        /// Static; it writes into the shared sketch controller's structure and does nothing outside
        /// sketch mode.
        /// </summary>
        public static void SelectDimension(DimensionObject dimensionObject) {
            if(!MainSystem.shared.sketchMode)
                return; //you must currently be on floor mode

            MainSystem.sketch.structure.selectedDimension = dimensionObject;
        }

        /// <summary>
        /// One-shot flag. When true, the next UpdateWallAndOpening runs without waiting for the end
        /// of frame, and its opening updates wait for the end of frame instead.
        /// UpdateWallAndOpening resets the flag.
        /// </summary>
        private bool updateOpening = false;
        public void UpdateOpening(bool isUpdating) {
            this.updateOpening = isUpdating;
        }

        /// <summary>
        /// Holds at most one callback: NextFrameLateUpdate overwrites it, and UpdateWallAndOpening
        /// invokes it and then clears it.
        /// </summary>
        private System.Action OnFinishNextFrameLateUpdate;

        public void PostDrawUpdate() {
            //must be run at already update - late update scheme
            LateUpdateAll(); 
            // StartCoroutine runs the coroutine up to its first yield, so UpdateWallAndOpening
            // runs right here when updateOpening is true, and after the end of the frame
            // otherwise.
            StartCoroutine(NextFrameLateUpdateCoroutine(new System.Action(UpdateWallAndOpening)));
        }

        public void NextFrameLateUpdate(System.Action callback) {
            // A null callback is ignored and leaves any earlier one in place.
            if(callback != null)
                OnFinishNextFrameLateUpdate = callback;
        }

        IEnumerator NextFrameLateUpdateCoroutine(System.Action callback) {

            if(!updateOpening)
                yield return new WaitForEndOfFrame();

            if(callback != null)
                callback();
        }


        IEnumerator UpdateWalls(WallReference[] walls) {
            // Waits for the end of frame, so the opening references are updated after the wall
            // refresh done earlier this frame.
            yield return new WaitForEndOfFrame();

            for(int i=0; i < walls.Length; i ++) {
                WallReference.UpdateOpeningReferences(walls[i], structure);
            }
        }

        /// <summary>
        /// Static and reused by every call. It is copied with ToArray before being handed on,
        /// because the next call clears it while a coroutine may still hold the walls.
        /// </summary>
        private static List<WallReference> pendingWalls = new List<WallReference>();

        public void UpdateWallAndOpening() {
            Profile.Start("UpdateWallAndOpening");
            wallChanges.Update(structure);
            pendingWalls.Clear();

            // Cleared so that, afterwards, it lists only the walls refreshed by this call.
            structure.modifiedWalls.Clear();


            // ii caches the count. Each structure wall whose Wall was reported through
            // AddUpdatedWalls gets its reference and highlight refreshed, and is recorded in both
            // pendingWalls and modifiedWalls.
            for(int i = 0, ii = structure.walls.Count; i < ii; i ++) {
                WallReference wr = structure.walls[i];
                if(IsWallOnPending(wr)) {
                    WallReference.UpdateWallReference(wr);
                    UpdateWallHighlight(wr);
                    Selectable wrSelectable = wr.GetSelectable();
                    // A wall that is both selected and highlighted has its SelectWall hidden and
                    // shown again after the reference update.
                    if(wrSelectable.IsSelected && wrSelectable.highlight.isHighlighted) {
                        (wrSelectable.select as SelectWall).Hide();
                        (wrSelectable.select as SelectWall).Show();
                    }
                    pendingWalls.Add(wr);
                    structure.modifiedWalls.Add(wr);
                }
            }

            if(structure.globalHolder != null)
                setLayers.Update(structure);
      

            //opening was applied, we need to delay it a bit so that the wall
            if(pendingWalls.Count > 0) {
                // With updateOpening set, opening references are updated after the end of frame
                // through a coroutine; otherwise they are updated right away.
                if(updateOpening) {
                    CameraController.self.w2dController.StartCoroutineFromMono(UpdateWalls(pendingWalls.ToArray()));
                } else {
                    UpdatePendingWalls(pendingWalls.ToArray());
                }
            }

            // The batch is emptied here, so walls reported after this point start a new batch.
            updatedWalls.Clear();

            if(OnFinishNextFrameLateUpdate != null) {
                OnFinishNextFrameLateUpdate();
                OnFinishNextFrameLateUpdate = null;
            }
            if(updateOpening) {
                updateOpening = false;
            }
            Profile.End();
        }

        private void UpdatePendingWalls(WallReference[] walls) {
            for(int i=0; i < walls.Length; i ++) {
                WallReference.UpdateOpeningReferences(walls[i], structure);
            }
        }

        bool IsWallOnPending (WallReference wallReference)
        {
            // Matches on the Wall object, because AddUpdatedWalls stores walls, not references.
            return updatedWalls.Contains(wallReference.wall);
        }
        
        void UpdateWallHighlight(WallReference wallRef){
            var s = wallRef.GetSelectable();
            // Hiding and showing again rebuilds the highlight and selection views of a highlighted
            // wall; walls that are not highlighted are left as they are.
            if(s.highlight.isHighlighted) {
                s.highlight.Hide();
                s.highlight.Show();
                (s.select as SelectWall).Hide();
                (s.select as SelectWall).Show();
            }
        }


        public void Show(Transform target, bool show, bool animated) {
            // True only when showing a structure that is already active; hiding always sets it to
            // false.
            structure.isTransitioningWhileActive = show ? structure.isActive : false;
            structure.isTransitionAnimated = animated;
            structure.regions = MainSystem.buildingRegion;

            if(show) {
                // The button is created lazily and destroyed on hide; Init runs on every show.
                if(zoomButton == null) {
                    zoomButton = ZoomButton.CreateOnParent(CameraController.self.newCanvas.transform);
                    zoomButton.transform.SetAnchorPosition(new Vector2(-10, 95));
                }
                zoomButton.Init(structure); //initialize everytime is fine
                // In a new scene, the flag is only cleared. Otherwise, the first sketch view shows
                // the wall-drawing hint after a 1 second delay and then clears the flag, so the
                // hint appears once.
                if (CameraController.self.newSceneController.isNewScene) {
                    if (IsFirstSketchView){
                        IsFirstSketchView = false;
                    }
                } else if(IsFirstSketchView) {
                    float delay = 1f;
                    Utils.CallMethodAfterDelay(this, new System.Action(() => {
                        NotificationController.ShowWithInfoIcon("Tap and hold then drag to draw a wall.");
                    }), delay);

                    IsFirstSketchView = false;
                }
            } else {
                // Region views are disabled only when there was a zoom button to destroy.
                if(zoomButton != null) {
                    Destroy(zoomButton.gameObject);
                    structure.regions.EnableView(false);
                }
            }
            
            if(!show) W2DController.EnableLights(true);

            CameraController.self.Apply2DAA(show);
            Show(target, show);

        }

        /// <summary>
        /// Replaces the generator and runner lists with the opening-creation ones and generates
        /// right away.
        /// </summary>
        public void SetCreateOpeningSystems(string path) {
            //1. create an opening
            //2. follow mouse along
            //3. allow to be dropped on wall
            //4. allow to be deleted on else

            SetGenerators(OnCreateOpeningGenerators(path));
            SetRunners(OnCreateOpeningRunners());
            Generate(false);
        }

        public bool IsFirstSketchView { get; set; }


        public void CreateObject(string path) {
            
            // String.Contains is ordinal and case-sensitive: "objects/stairs_a" goes to the stairs
            // path, while "Stairs" with a capital S goes to the Object2D path.
            if(path.Contains("stairs")) {
                GenerateStairDroppable(path);
            } else {
                GenerateObject2DDroppable(path);
            }
        }

        void GenerateStairDroppable(string path) {
            Stairs stairs = CreateObject<Stairs>(path, ReadIFC.self.stairsPrefab);
            // If the imported object has no Stairs component, nothing is added; otherwise the
            // stairs are initialized, their geometry is applied, and they are wrapped as a
            // droppable.
            if(stairs == null) return;
            stairs.Init();
            stairs.ApplyGeometryUpdate();
            structure.droppables.Add(MenuDroppable.Create(stairs.gameObject));  
        }

        void GenerateObject2DDroppable(string path) {
            ObjectInfo objectInfo = CreateObject<ObjectInfo>(path, ReadIFC.self.objectPrefab);
            if(objectInfo == null) return;
            objectInfo.Init();
            structure.droppables.Add(MenuDroppable.Create(objectInfo.gameObject));  
        }

        /// <summary>
        /// Throws when the prefab or the current storey is missing. Otherwise it imports the object
        /// at path, with the ObjectIdMap entry found for that path, under the storey's transform.
        /// It returns the first T on the imported object or its children, or null if there is none.
        /// </summary>
        T CreateObject<T>(string path, GameObject prefab) where T : MonoBehaviour{
            //1. create an oject.
            var cc = CameraController.self;

            var storey = cc.currentStorey;
            
            if(prefab == null || storey == null)
                throw new System.Exception("Invalid Drop State");
            
            var info = ObjectIdMap.FindByURL(path);
            var obj = cc.StartImportingObject(path, null, info, storey.transform, false);
            return obj.GetComponentInChildren<T>();
        }


        IGenerateWalkthrough2D[] OnCreateOpeningGenerators(string path) {
            // CreateOpeningObject returns early when the handler already has a created opening, so
            // a second request keeps the first opening.
            return new IGenerateWalkthrough2D[] {
                new CreateOpeningObject(path),
                new ForceStartInputState(),  //we use existing state because, mouse is at an Upstate position.
                new SetCreatedOpeningWall(), //should be applied after opening exists
            };
        }

        IUpdateWalkthrough2D[] OnCreateOpeningRunners() {
            // SetCreateOpeningSystems passes only these four runners to SetRunners.
            return new IUpdateWalkthrough2D[] {
                new SetInputState(),   //we configure our new
                new MoveCreatedOpeningObject(),
                new DropCreatedOpeningFromPlaceObjects(),
                new ReleaseCreateOpeningRunners()
            };
        }
    }
}
