/*
 * Gives a selected 2D stairs or 2D object a set of drag handles for resizing, copied from the face
 * or edge handles of the shared 3D scale widget, and keeps them in step with it each frame.
 * AttachWidget aims the scale widget at the selection, builds one 2D handle per usable 3D handle
 * and stores them on a new ResizableEdges component. Update then wires handles of newly tracked
 * ResizableEdges into the sketch with a MoveResizeWidget, moves them when the 3D source changes,
 * and tears them down when their owner is deselected or moved. The static mainSelectable and
 * resizableFaces are shared by all instances, so only the selectable last passed to AttachWidget
 * is re-synced by UpdateResizeWidget.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Walkthrough2D.Sketch
{
    public class Resize2DObjectsAndStairs : IUpdateWalkthrough2D
    {
        private SketchStructure sketch;
        private ComponentTracker<Selectable> selected;
        private ComponentTracker<Selectable> moved;
        /// <summary>
        /// Scratch list that AttachWidget clears, refills and copies into an array; it is static,
        /// so its contents only mean anything during one AttachWidget call.
        /// </summary>
        private static readonly List<ResizeEdgeWidget> resizableFaces = new List<ResizeEdgeWidget>();
        /// <summary>
        /// Selectable last passed to AttachWidget; UpdateResizeWidget re-syncs only this one, and
        /// every MoveResizeWidget created in HandleAddedResizableEdges is bound to it.
        /// </summary>
        private static Selectable mainSelectable;
        /// <summary>
        /// Used both as the length converted through the camera and as the threshold it is compared
        /// against in HandleWidgetVisibility.
        /// </summary>
        private const float WIDGET_LENGTH_IN_WORLD = 0.5f;

        public void Update(W2DStructure structure)
        {
            // Only a SketchStructure carries the trackers and widget lists used below; any other
            // structure logs an error and the frame is skipped.
            sketch = structure as SketchStructure;

            if (sketch == null)
            {
                Debug.LogError("Utilizing a System specifically for Sketch");
                return;
            }

            selected = sketch.selectedTracker;
            moved = sketch.movedTracker;
            // UpdateResizeWidget runs first, so handles are placed from the 3D widget before this
            // frame's add, move and remove handling.
            UpdateResizeWidget();

            HandleAddedResizableEdges();
            HandleMovedStairs();
            HandleRemovedSelectionItem();
            HandleWidgetVisibility();
        }

        /// <summary>
        /// Keeps selection on a resize handle while it is pressed and returns it to the resized
        /// object on release, then registers handles of newly tracked ResizableEdges as sketch
        /// widgets and unregisters those of removed ones.
        /// </summary>
        void HandleAddedResizableEdges()
        {
            Selectable clicked = sketch.inputClickStartSelectable;
            
            HandleWidget handle = clicked?.entity.GetComponent<HandleWidget>();
            bool isResizeWidget = handle != null && 
                                  handle.type == WidgetType.ResizeFace;

            if (sketch.input.clickStart && isResizeWidget)
            {
                sketch.selectedObjects.Clear();
                sketch.selectedObjects.Add(clicked);
            }

            bool movedResizeWidget = sketch.input.clickEnd && isResizeWidget;

            // The cast gives null when the handle's move behavior is another type, in which case
            // the selection is left as it is on release.
            MoveResizeWidget moveResizeWidget = !movedResizeWidget ? null : handle.entity.cached.selectable.move as MoveResizeWidget;

            if (movedResizeWidget && moveResizeWidget != null)
            {
                sketch.selectedObjects.Clear();
                sketch.selectedObjects.Add(moveResizeWidget.selectable);
            }

            ComponentTracker<ResizableEdges> tracker = sketch.resizedTracker;

            if (sketch.resizedTracker.HasNewItem())
            {
                foreach (ResizableEdges resizable in tracker.addedItems)
                {
                    foreach (ResizeEdgeWidget edgeWidget in resizable.widgetEdges)
                    {
                        HandleWidget widget = edgeWidget.createdWidget;
                        sketch.widgets.Add(widget);

                        widget.AddTouchOnHandleWidget(sketch);
                        // The MoveResizeWidget is bound to whatever mainSelectable holds right
                        // now, that is, the selectable last given to AttachWidget.
                        widget.entity.AddSelectable(new MoveResizeWidget(sketch, mainSelectable, edgeWidget, sketch.input));
                    }
                }
            }

            if (sketch.resizedTracker.HasRemovedItem())
            {
                foreach (ResizableEdges resizable in tracker.removeItem)
                {
                    foreach (ResizeEdgeWidget edgeWidget in resizable.widgetEdges)
                    {
                        HandleWidget widget = edgeWidget.createdWidget;
                        // Only the sketch's widget and selectable lists are updated here; the
                        // handle GameObjects are destroyed separately in RemoveResizableStair.
                        sketch.widgets.Remove(edgeWidget.createdWidget);
                        sketch.selectables.Remove(widget.entity.cached.GetSelectable());
                    }
                }
            }
        }
        
        /// <summary>
        /// Acts only while zooming with exactly one selected item that is stairs: it reapplies an
        /// active highlight, then shows or hides the stairs' resize handles depending on how large
        /// the fixed length appears.
        /// </summary>
        void HandleWidgetVisibility()
        {
            if (!sketch.zoomPanState.isZooming)
            {
                return;
            }

            if (selected.alive.Count != 1)
            {
                return;
            }

            Stairs2D stairs2D = null;
            
            // Reads the single element of alive; the loop with break is just a way to take the
            // first item.
            foreach (Selectable selectable in selected.alive)
            {
                stairs2D =  selectable.entity.GetComponent<Stairs2D>();
                break;
            }

            if (stairs2D == null)
            {
                return;
            }

            HighlightStairs highlight = stairs2D.GetSelectable().highlight as HighlightStairs;
            
            if (highlight.isHighlighted)
            {
                highlight.ApplyHighlight();
            }
            
            ResizableEdges resizableEdges = stairs2D.entity.GetComponent<ResizableEdges>();

            if (resizableEdges == null)
            {
                return;
            }
            
            // For example, a conversion result of 0.8 is above 0.5 and the handles are shown,
            // while 0.3 hides them.
            float currentWorldDistance = ScalarConversion.UnityDistanceToCentimeter(
                sketch.camera.unityCamera,
                WIDGET_LENGTH_IN_WORLD);

            bool showWidget = currentWorldDistance > WIDGET_LENGTH_IN_WORLD;
            
            foreach (ResizeEdgeWidget edgeWidget in resizableEdges.widgetEdges)
            {
                edgeWidget.createdWidget.GetGameObject().SetActive(showWidget);
            }
        }
        
        /// <summary>
        /// Requires the entity to carry Stairs2D, or Object2D with an objectInfo, since the 3D main
        /// object is read from one of them without a check. It points the shared scale widget at
        /// that object, then makes a ResizeFace handle for each active 3D handle and stores the set
        /// on a new ResizableEdges component.
        /// </summary>
        public static void AttachWidget(Selectable selectable, W2DStructure structure)
        {
            Stairs2D stairs = selectable.entity.GetComponent<Stairs2D>();
            Object2D object2D = selectable.entity.GetComponent<Object2D>();
            
            mainSelectable = selectable; 

            GameObject selection = stairs != null ? CameraController.GetMainObject(stairs.stairs3D.gameObject) : 
                CameraController.GetMainObject(object2D.objectInfo.gameObject);
            
            resizableFaces.Clear();
            ScaleWidget scale = MainSystem.scaleWidget;

            // The scale widget is aimed at the selection before the loop, so the face and edge
            // transforms read below belong to this selection.
            scale.SetSketchSelection(selection);
            scale.StartScaling();
            scale.UpdateOrigTransform(null);
            scale.UpdateWidgetTarget(selection);
            
            Column column = null;
            if (object2D != null)
            {
                column = object2D.objectInfo.GetColumn();
            }
            // Round columns, except objects whose uniqueId is 114, use the scale widget's edge
            // handles; everything else uses its face handles.
            bool isEdge = column != null &&
                          column.GetShape() == ColumnFlags.Round &&
                          object2D.objectInfo.uniqueId != 114;
            
            GameObject[] widget3Ds = isEdge
                ? CameraController.self.scaleWidget.edges 
                : CameraController.self.scaleWidget.faces;
            
            for (int i = 0; i < widget3Ds.Length; i++)
            {
                // By C# precedence && binds before ||, so index Up is always skipped and index
                // Down only when face handles are used.
                if (i == (int)ScaleFace.Up || i == (int)ScaleFace.Down && !isEdge)
                {
                    continue;
                }

                GameObject widget3D = widget3Ds[i];
                
                // Inactive 3D handles get no 2D handle, so widgetEdges can be shorter than
                // widget3Ds.
                if (!widget3D.activeSelf)
                {
                    continue;
                }
                
                HandleWidget widget = HandleWidget.Create(WidgetType.ResizeFace);

                // Face handles drag along the face's up axis; edge handles drag along the line
                // from the edge to the object's center.
                Vector3 toStair = widget3D.transform.up;

                Vector3 faceCenter = widget3D.transform.position;
                Vector3 stairCenter = selection.transform.position;
                
                if (isEdge)
                {
                    toStair = stairCenter - faceCenter;
                }

                ResizeEdgeWidget edgeWidget = new ResizeEdgeWidget
                {
                    createdWidget = widget,
                    dragDirection = toStair,
                    widget3D = widget3D,
                    followedLayer = structure.wallHolder.transform
                };

                SetFaceWidgetTransform(edgeWidget, isEdge);
                resizableFaces.Add(edgeWidget);
            }

            ResizableEdges resizable =  selectable.entity.AddComponent<ResizableEdges>();
            // UpdateResizeWidget repositions handles only when this check against the scale widget
            // and structure.modified3Ds reports true.
            resizable.sourceModified = new IsSourceModified(MainSystem.scaleWidget.gameObject, structure.modified3Ds);
            resizable.widgetEdges = resizableFaces.ToArray();
        }

        /// <summary>
        /// Re-syncs the handles of mainSelectable with the 3D widget after its source changes,
        /// returning early whenever a component, the 3D object or the change flag is missing.
        /// </summary>
        void UpdateResizeWidget()
        {
            if (mainSelectable == null || mainSelectable.entity == null)
            {
                return;
            }
            
            Stairs2D stairs = mainSelectable.entity.GetComponent<Stairs2D>();
            Object2D object2D = mainSelectable.entity.GetComponent<Object2D>();

            if (stairs == null && object2D == null)
            {
                return;
            }
            
            if (stairs != null && stairs.stairs3D == null)
            {
                return;
            }
            
            if (object2D != null && object2D.objectInfo == null)
            {
                return;
            }
            
            GameObject selection = stairs != null ?
                CameraController.GetMainObject(stairs.stairs3D.gameObject) : 
                CameraController.GetMainObject(object2D.objectInfo.gameObject);

            ResizableEdges resizable = mainSelectable.entity.GetComponent<ResizableEdges>();

            if (resizable == null)
            {
                return;
            }
            
            if (!resizable.sourceModified.IsTrue())
            {
                return;
            }
            
            Column column = null;
            if (object2D != null)
            {
                column = object2D.objectInfo.GetColumn();
            }
            bool isEdge = column != null &&
                          column.GetShape() == ColumnFlags.Round &&
                          object2D.objectInfo.uniqueId != 114;
            
            GameObject[] widget3Ds = isEdge
                ? CameraController.self.scaleWidget.edges 
                : CameraController.self.scaleWidget.faces;

            int widgetCount = 0;
            
            if (resizable == null)
            {
                return;
            }
            
            for (int i = 0; i < widget3Ds.Length; i++)
            {
                if (i == (int)ScaleFace.Up || i == (int)ScaleFace.Down && !isEdge)
                {
                    continue;
                }

                GameObject widget3D = widget3Ds[i];
                if (!widget3D.activeSelf)
                {
                    continue;
                }

                Vector3 toStair = widget3D.transform.up;

                Vector3 faceCenter = widget3D.transform.position;
                Vector3 stairCenter = selection.transform.position;
                
                if (isEdge)
                {
                    toStair = stairCenter - faceCenter;
                }

                // Walks the 3D handles with the same skip rules as AttachWidget, so the nth usable
                // 3D handle is paired with the nth stored 2D handle; 3D handles beyond the stored
                // count are ignored.
                if (widgetCount < resizable.widgetEdges.Length)
                {
                    resizable.widgetEdges[widgetCount].dragDirection = toStair;
                    resizable.widgetEdges[widgetCount].widget3D = widget3D;
                    SetFaceWidgetTransform(resizable.widgetEdges[widgetCount], isEdge);
                    widgetCount++;
                }
            }
        }

        /// <summary>
        /// Copies the active state and position of the 3D handle onto the 2D handle, sets its
        /// height from the followed layer, and turns it to face dragDirection with world up; edge
        /// handles then have their pitch zeroed so they lie flat.
        /// </summary>
        public static void SetFaceWidgetTransform(ResizeEdgeWidget edgeWidget, bool isEdge = false)
        {
            Transform handleWidget = edgeWidget.createdWidget.GetTransform();
            Transform widget3D = edgeWidget.widget3D.transform;

            handleWidget.gameObject.SetActive(widget3D.gameObject.activeSelf);
            Vector3 pos = widget3D.position;

            if (edgeWidget.followedLayer)
            {
                // For example, a wall holder at y = 2 puts the handle at y = 2.5.
                pos.y = edgeWidget.followedLayer.position.y + .5f;
            }
            else
            {
                // Without a followed layer the handle keeps the 3D handle's height.
                Utils.LogError("Unconventional creation of 2D Edge widget");
            }

            handleWidget.position = pos;
            handleWidget.rotation = Quaternion.LookRotation(edgeWidget.dragDirection, Vector3.up);
            
            if (isEdge)
            {
                Vector3 rotation = handleWidget.rotation.eulerAngles;
                rotation.x = 0;
                handleWidget.rotation = Quaternion.Euler(rotation);
            }
        }

        /// <summary>
        /// For each deselected stairs or 2D object that still has ResizableEdges, reports the
        /// component as removed to resizedTracker and destroys its handles.
        /// </summary>
        void HandleRemovedSelectionItem()
        {
            foreach (Selectable removed in selected.removeItem)
            {
                Stairs2D stairs = removed.entity.GetComponent<Stairs2D>();
                Object2D object2D = removed.entity.GetComponent<Object2D>();

                if (stairs == null && object2D == null)
                {
                    continue;
                }

                ResizableEdges resizable = removed.entity.GetComponent<ResizableEdges>();

                if (resizable == null)
                {
                    continue;
                }
                
                sketch.resizedTracker.RemovedComponent(resizable);
                RemoveResizableStair(removed, resizable);
            }
        }
        
        /// <summary>
        /// Acts only when exactly one selectable started moving this frame; it drops that item's
        /// resize handles and hides every selection menu.
        /// </summary>
        void HandleMovedStairs()
        {
            if (moved.addedItems.Count != 1)
            {
                return;
            }

            foreach (Selectable movedSelectable in moved.addedItems)
            {
                RemoveResizeState(movedSelectable);
            }
            
            SelectionMenuManager.Instance.HideAll();
        }

        /// <summary>
        /// Logs a warning instead of failing when the entity has no ResizableEdges.
        /// </summary>
        public static void RemoveResizeState(Selectable selectable)
        {
            ResizableEdges resizable = selectable.entity.GetComponent<ResizableEdges>();
            
            if (selectable != null && resizable != null)
            {
                RemoveResizableStair(selectable, resizable);
                return;
            }
            
            Debug.LogWarning("Unable to Remove ResizableStairs Due to Missing Components");
        }

        /// <summary>
        /// Detaches the shared scale widget, destroys each 2D handle object and removes the
        /// component; the sketch widget lists and resizedTracker are not touched here.
        /// </summary>
        static void RemoveResizableStair(Selectable selectable, ResizableEdges resizable)
        {
            Debug.Log("Remove Resizable stairs");
            MainSystem.scaleWidget.SetSketchSelection(null);
            MainSystem.scaleWidget.UpdateWidgetTarget(null);

            foreach (ResizeEdgeWidget edgeWidget in resizable.widgetEdges)
            {
                Object.Destroy(edgeWidget.createdWidget.GetGameObject());
            }

            BaseEntity.RemoveComponent<ResizableEdges>(selectable.entity);
        }

        /// <summary>
        /// Destroys handle objects for every ResizableEdges in the tracker's added items and clears
        /// the scale widget target, but leaves the components on their entities.
        /// </summary>
        public static void RemoveAllResizableEdges(SketchStructure sketcher)
        {
            foreach (ResizableEdges res in sketcher.resizedTracker.addedItems)
            {
                MainSystem.scaleWidget.SetSketchSelection(null);
                MainSystem.scaleWidget.UpdateWidgetTarget(null);
                
                foreach (ResizeEdgeWidget edgeWidget in res.widgetEdges)
                {
                    Object.Destroy(edgeWidget.createdWidget.GetGameObject());
                }
            }
        }
    }
}
