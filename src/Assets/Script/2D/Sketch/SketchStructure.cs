using System.Collections.Generic;
using UnityEngine;
using Vectrosity;


namespace Walkthrough2D.Sketch {
    public class SketchStructure : W2DStructure
	{
        public bool isTransitionAnimated; //zoom or aerial boolean
        public bool isTransitioningWhileActive; //means that Syncdata is waiting to finish
        public bool isTransitioning;
        public bool canSelectionAllowDraw;

        //a dirty flag for the handle widgets on selected items on canvas.
        public bool isJointWidgetDirty;

        //a flag used to know when to reset all rotation widgets inside HandleCurvingWidget
        public bool showCurvingHandleWidget;

        #region Widget
        public bool isLineWidgetDirty;
        #endregion
        /// <summary>
        /// Flags below are used for HelpLines widget & feedback on the drawing state.
        /// </summary>
        public bool isHelpLinesDirty;
        public bool isMovingWall;
        public HelpLinesPool helpLinesPool;

        /// <summary>
        /// This is used to keep rendering the screen only once
        /// on @onCreateOpening for @CreateOpening.x.cs
        /// 
        /// yes, it does not have the very high accuracy, and it is a problem if
        /// I fix the wall, but update the newly created object accordingly.
        /// </summary>
        public bool createOpeningFinishedFlag;


        public Vector3 aerialViewPos; //a aerial view of cameraViewPos

        //15.11.28
        internal DimensionObject selectedDimension = null;

        //16.5.28 for inspector application
        public GhostStorey ghostStorey;
        
        //16.7.24 for droppables
        public List<MenuDroppable> droppables;

        public List<RoomDimensions> roomDimensions;

        public bool CanDrawWall () {

            if (canSelectionAllowDraw) {
                return false;
            }

            InputState input = this.input;

            if(input.wasClickStartOverUI) {
                if(
                    input.clickStartRaycastResults == null ||
                    !input.clickStartRaycastResults.HasComponent<DimensionObject>()
                ) {
                    return false;
                }
                
            }
            if (input.clickStartRaycastResults != null && input.clickStartRaycastResults.HasComponent<AccordionUI.AccordionViewSection>()) {
                return false; //it should not draw wall if accoridon is clicked
            }
            
            var reference = this.inputClickStartSelectable;

            if(reference == null)
                return true;
            if(reference.entity.GetComponent<HandleWidget>() != null ||
                reference.entity.GetComponent<Rotation2DWidget>() != null || //<<-- it seems that rotation widget image changes the result
                reference.entity.GetComponent<RawOpening>() != null ||
                reference.entity.GetComponent<Object2D>() != null ||
                reference.entity.GetComponent<Stairs2D>() != null) {
                return false;
            }

            return true;
        }

    }


    public static class SketchStructureExtensions
    {
        /// <summary>
        /// remove selection on given structure.
        /// </summary>
        /// <param name="structure"></param>
        public static void ClearSelectedObjects(this W2DStructure structure) //extend type
        {
            //This below will deselect all objects.
            foreach(var item in structure.selectedObjects) {
                if(item != null) {
                    structure.selectedTracker.RemovedComponent(item);
                    
                    SceneTrackers.Deselect(item.sceneElement); //new deselection flag style

                    if(item.IsSelected) {
                        item.IsSelected = false;
                    }
                }
            }
            SceneTrackers.DeselectAll(); //new deselection flag style

            structure.selectedObjects.Clear();
            structure.isSelectedObjectDirty = true;


                
            var dimensionEditHandler = CameraController.self.dimensionEditHandler;
            bool isAWallsideMeasurable = false;
            if(dimensionEditHandler.dimensionData != null) {
                isAWallsideMeasurable = dimensionEditHandler.dimensionData.measurable is WallsideMeasurable;
            }
            if (isAWallsideMeasurable) {
                var isRiseRun = ((WallsideMeasurable)dimensionEditHandler.dimensionData.measurable).isRiseOrRun;
            }
            EvaluateRefreshingOfDimensions();

            

            //16.6.27 - change for rotation widget
            var sketchStructure = structure as SketchStructure;
            var _2dstructure = structure as Walkthrough2D.Preview.PreviewStructure;

            if (sketchStructure != null) {
                sketchStructure.showCurvingHandleWidget = false;
            }

            if (sketchStructure != null) {
                Rotation2DWidget.RemoveAllRotation2DWidget(sketchStructure.widgets);
            }

            if (_2dstructure != null) {
                Rotation2DWidget.RemoveAllRotation2DWidget(_2dstructure.widgets);
            }
        }

        private static bool EvaluateRefreshingOfDimensions() {
            var dimensionEditHandler = CameraController.self.dimensionEditHandler;
            var isDimensionEditpanelOn = dimensionEditHandler.IsEditingDimension;
            var isAWallsideMeasurable = false;
            var isWidgetMeasurable = false;
            var isRiseRun = false;
            if(dimensionEditHandler.dimensionData != null) {
                isAWallsideMeasurable = dimensionEditHandler.dimensionData.measurable is WallsideMeasurable;
                isWidgetMeasurable = dimensionEditHandler.dimensionData.measurable is LineWidgetMeasurable;
            }
            if(isAWallsideMeasurable) {
                isRiseRun = ((WallsideMeasurable)dimensionEditHandler.dimensionData.measurable).isRiseOrRun;
            } else if (isWidgetMeasurable) {
                isRiseRun = isWidgetMeasurable;
            }
            return isDimensionEditpanelOn && isRiseRun;
        }

    }

}
