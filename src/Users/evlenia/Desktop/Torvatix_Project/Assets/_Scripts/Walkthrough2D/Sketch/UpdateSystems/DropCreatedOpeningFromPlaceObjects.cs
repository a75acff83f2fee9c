/*
 * Finishes placing a new opening in the sketch. Each update reads the opening handler from the
 * camera controller. Once the opening sits on a good placement, it builds the opening's raw 2D
 * form, regenerates the wall's windows, empty openings and doors, and force-selects the new
 * selectable. A click end on its own also finishes placement, and the handler drops the opening
 * only after that work. Both cached references are cleared at the end of each update.
 */
using UnityEngine;

namespace Walkthrough2D.Sketch{
    public class DropCreatedOpeningFromPlaceObjects : IUpdateWalkthrough2D
    {
        private SketchStructure _sketchStructure;
        private OpeningHandler _openingHandler;

        public void Update(W2DStructure structure)
        {
            _sketchStructure = structure as SketchStructure;
            _openingHandler = CameraController.self.openingHandler;

            bool placementGood = _openingHandler.IsOpeningOnGoodPlacement;
            bool switchToSelect = _sketchStructure.input.clickEnd;
            // Placement finishes when the placement is good or when the click ends. A click end on
            // a bad placement ends placement without creating anything.
            _sketchStructure.createOpeningFinishedFlag = placementGood || switchToSelect;

            if (placementGood)
            {
                //After GenerateDropOpening, new Selectable has been created
                Selectable createdOpeningSelectable;
                // This runs before DropOpening below because it reads the handler's
                // createdOpening. callUpdate is false here, so no wall reference update and no
                // view refresh are scheduled.
                GenerateDropOpening(_sketchStructure, _openingHandler.createdOpening, out createdOpeningSelectable, false);
                ForceDropSelectable(_sketchStructure, createdOpeningSelectable);
            }

            if (_sketchStructure.createOpeningFinishedFlag)
                _openingHandler.DropOpening();

            _sketchStructure = null;
            _openingHandler = null;
        }

        public static void GenerateDropOpening(SketchStructure _sketchStructure, Opening createdOpening, out Selectable selectable, bool callUpdate = false)
        {
            var rawOpening = RawOpening.Create(createdOpening, _sketchStructure, true);
            createdOpening.wall.CreateWindowsAndEmptyOpenings();
            createdOpening.wall.CreateDoors();
            selectable = rawOpening.GetSelectable();

            if (callUpdate)
            {
                // Deferred work: each sketch wall whose wall matches the opening's wall is updated
                // on the next frame, and the opening's view is refreshed after the meshes are
                // built.
                foreach(var wall2D in _sketchStructure.walls){
                    if(wall2D.wall == rawOpening.opening.wall){
                        Utils.CallMethodNextFrame(()=>{WallReference.UpdateWallReference(wall2D);});
                    }
                }
                MainSystem.shared.postRenderController.AddPostMeshCallbacks(() =>
                {
                    rawOpening.view.refresher.Refresh();
                });
            }

            if (rawOpening == null)
            {
                Utils.LogError("Unhandled Droppable Opening");
                selectable = null;
            }
        }

        public static void ForceDropSelectable(SketchStructure sketch, Selectable selectable)
        {
            // The selectable is also recorded as the click-start selectable, which
            // GetSelectedObjects reads for long-hold multi-select.
            sketch.inputClickStartSelectable = selectable;
            selectable.IsSelected = true;
            sketch.selectedObjects.Add(selectable);
        }
    }
}
