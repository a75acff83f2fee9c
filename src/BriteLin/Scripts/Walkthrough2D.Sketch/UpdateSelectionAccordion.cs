/*
 * Drives the 2D sketch selection menu once per frame: Update casts the incoming structure to
 * SketchStructure, shows the menu when exactly one non-room-label object is newly selected, hides
 * it when the selection empties, and switches the shown group when selected objects disagree.
 * Panel placement has three paths: beside the pointer for rooms, beside the first selected
 * object's screen rect, or offset from the pointer and pushed clear of overlapping measurement
 * labels. Opener toggles are routed to OnToggleOpen and OnToggleClose, which dispatch on the view
 * handler's name to copy/paste, delete, door, stairs, wall and 3D actions.
 * ShowSelectionMenuManager sets the shared _targetSelectable and the show-time pointer position.
 * ComputeBestSelectionMenuPanelPosition writes _lastOffset, which GetSelectionMenuPanelPosition
 * reads right after it.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;

namespace Walkthrough2D.Sketch
{
   public class UpdateSelectionAccordion : IUpdateWalkthrough2D
   {
      /// <summary>
      /// Base offset of the panel from the pointer before scaling;
      /// ComputeBestSelectionMenuPanelPosition multiplies it by its mult argument and
      /// UIHelper.dpiRatio, so with mult 1 and a dpiRatio of 2 the offset is 65 pixels.
      /// </summary>
      private const float TOGGLES_POS_OFFSET = 32.5f;

      /// <summary>
      /// Both references are reassigned at the top of every Update, so every other method relies on
      /// Update having run at least once.
      /// </summary>
      private SketchStructure _sketchStructure = null;
      private SelectionMenuManager _selectionMenuManager = null;

      /// <summary>
      /// The selectable the menu was last shown for; set in ShowSelectionMenuManager and cleared in
      /// HideSelectionMenuManager. IsValidToShowSelectionMenuManager compares it to the current
      /// first selection to detect a switch to another single object. CheckForChangeSelectionGroup
      /// reads it whenever the manager has a group, so it must be set while a group is shown.
      /// </summary>
      Selectable _targetSelectable = null;

      /// <summary>
      /// Stored in world space and converted back to screen space on each read of the property
      /// below, so the pointer anchor follows that scene point if the camera moves after the menu
      /// opens.
      /// </summary>
      Vector3 _onShowPointerWorldPosition;
      Vector3 _onShowPointerPosition
      {
         get { return _sketchStructure.GetScreenClickPosition(_onShowPointerWorldPosition); }
      }

      // We passed our own Vector3 variable because the one in SelectionMenuManager is set back to zero elsewhere
      Vector3 _lastOffset;
      /// <summary>
      /// Writes through this property change only the x component of the _lastOffset field; this
      /// works because _lastOffset is a field and not a property returning a copy.
      /// </summary>
      float _lastOffsetX //For when mouse position is outside of the screen on the right
      {
         get { return _lastOffset.x; }
         set { _lastOffset.x = value; }
      }
      float _lastOffsetY //For when mouse position is outside of the screen on the top
      {
         get { return _lastOffset.y; }
         set { _lastOffset.y = value; }
      }

      /// <summary>
      /// The order of steps matters: the early exit on a pending delete comes first, then the bay
      /// window opener, show or hide, the group correction, the deferred panel position, and
      /// finally the resize opener and reshow on selection changes.
      /// </summary>
      public void Update(W2DStructure structure)
      {
         _sketchStructure = structure as SketchStructure;
         _selectionMenuManager = SelectionMenuManager.Instance;

         // Set by the "Delete" toggle; while it stays set, nothing here runs, so the menu is not
         // shown again for objects that are being removed.
         if (_sketchStructure.isDeleteSelectedObjectDirty)
            return;

         SceneElement _lastSelectedObject = SceneTrackers.lastSelection;
         // Uses the SceneTrackers selection rather than selectedObjects. With exactly one tracked
         // selection, the BayWindow opener availability is recomputed, and only when it is
         // available is the last selection's window opening bound as its main object.
         if (SceneTrackers.hasSelected.Count == 1)
         {
            SelectElementViewHandler bayWindowHandler = _selectionMenuManager.selectionView.GetSelectElementViewHandler("BayWindow");
            bayWindowHandler.isOpenerAvailable = SelectionView.HasToggleAvailable(bayWindowHandler);
            if(bayWindowHandler.isOpenerAvailable)
               bayWindowHandler.SetMainObject(_lastSelectedObject.window.opening.GetGameObject());
         }

         // Showing takes priority. Hiding is checked only when showing is not valid, and hiding
         // requires an empty selection.
         if (IsValidToShowSelectionMenuManager())
         {
            ShowSelectionMenuManager();
         }
         else if (IsValidToHideSelectionMenuManager())
         {
            HideSelectionMenuManager();
         }

         // Checks if already showing, selection elements has different
         // selectability groups, then shows opener toggles for all
         CheckForChangeSelectionGroup();

         // Update positions
         bool opened = _selectionMenuManager.selectionView.selectionPanel.gameObject.activeSelf;
         // True whenever no slider-driven resize is in progress; panel repositioning is skipped
         // during such a resize.
         bool selectingWallHeightHandle = !ResizeHandler.IsResizingWithSlider;
         if (opened && selectingWallHeightHandle)
         {
            // The position is computed inside a post-mesh callback rather than immediately, so the
            // screen rects it reads reflect the meshes as updated for this frame.
            CameraController.self.postRenderController.AddPostMeshCallbacks(
               () =>
               {
                  _selectionMenuManager.selectionView.SetSelectionPanelPosition(GetSelectionMenuPanelPosition());
               }
            );
         }
         // Runs on every frame whether or not the panel is open, so the Resize opener availability
         // always tracks the current selection count.
         HandleMultiResizeSelectionUI();
      }

      // Check if the selected objects' selectability groups are all the same
      // If theres 1..n selected, then it must be same to all of them
      // else, then they are different
      private bool AreSelectedObjectsHasDifferentGroup()
      {
         var structure = _sketchStructure;

         List<Selectable> selected = structure.selectedObjects;
         int selectedCount = selected.Count;

         for (int i = 0; i < selectedCount; i++)
         {
            Selectable s = selected[i];

            for (int j = i + 1; j < selectedCount; j++)
            {
               Selectable t = selected[j];

               if (s.accordionInfo.selectAccordionGroup != t.accordionInfo.selectAccordionGroup)
                  return true;
            }
         }

         return false;
      }

      /// <summary>
      /// If there's no selection menu,
      /// return true
      /// </summary>
      private bool IsValidToShowSelectionMenuManager()
      {
         int selectedCount = _sketchStructure.selectedObjects.Count;
         bool isOneObjectSelected = _sketchStructure.selectedObjects.Count == 1;
         SelectRoomLabel roomLabel = null;

         if (selectedCount > 0)
            roomLabel = _sketchStructure.selectedObjects[0].select as SelectRoomLabel;

         bool _isRoomLabelSelected = isOneObjectSelected && roomLabel != null;

         // A single selected room label turns the single-selection flag off, so room labels never
         // open the menu through this check.
         if (_isRoomLabelSelected)
            isOneObjectSelected = !_isRoomLabelSelected;
         // Indexing selectedObjects[0] is reached only when the count is exactly 1, because &&
         // short-circuits on isOneObjectSelected.
         return isOneObjectSelected &&
          (!_selectionMenuManager.hasGroup ||
          _targetSelectable != _sketchStructure.selectedObjects[0]);
      }

      /// <summary>
      /// If currently showing for an object and there's no selection objects
      /// return true
      /// </summary>
      private bool IsValidToHideSelectionMenuManager()
      {
         // A multi-selection keeps the menu open; only an empty selection while a group is shown
         // closes it.
         return _sketchStructure.selectedObjects.Count == 0 && _selectionMenuManager.hasGroup;
      }

      private void ShowSelectionMenuManager()
      {
         // Hiding first clears delegates and the previous target before rebinding, so handlers
         // from an earlier object do not stay attached.
         if (_selectionMenuManager.hasGroup)
            HideSelectionMenuManager();

         _targetSelectable = _sketchStructure.selectedObjects[0];
         _selectionMenuManager.SetSelectable(_targetSelectable);
         // The pointer is captured at the moment of showing from the current click screen
         // position; later panel positions offset from this point rather than from the live
         // pointer.
         _onShowPointerWorldPosition = _sketchStructure.GetWorldClickPosition(_sketchStructure.input.clickCurrentScreenPosition);

         // If selected object doesn't have selectability group info, hide and return
         if (_targetSelectable.accordionInfo == Selectable.defaultAccordionInfo)
         {
            HideSelectionMenuManager();
            return;
         }

         _selectionMenuManager.HideCurrentViewHandler();
         _selectionMenuManager.SetGroupAndShowOpenerToggles(_targetSelectable.accordionInfo.selectAccordionGroup);
         // The position is set before SetupSelectionMenuDelegates runs.
         _selectionMenuManager.selectionView.SetSelectionPanelPosition(GetSelectionMenuPanelPosition());

         SetupSelectionMenuDelegates();
        
         // Check walkmode
         if (!MainSystem.userPrefs.isWalkModeAccessible && IsOpeningGroup())
            SelectElementViewHandler.HideShowIn3D();
      }

      /// <summary>
      /// True only for the SKETCHDOOR, SKETCHWINDOW and SKETCH_EMPTY_OPENING groups.
      /// </summary>
      private bool IsOpeningGroup()=>
       (_selectionMenuManager.currentGroup == SelectionGroupType.SKETCHDOOR ||
         _selectionMenuManager.currentGroup == SelectionGroupType.SKETCHWINDOW ||
         _selectionMenuManager.currentGroup == SelectionGroupType.SKETCH_EMPTY_OPENING) ? 
         true : false;
      

      private void HideSelectionMenuManager()
      {
         _selectionMenuManager.HideAll();
         _selectionMenuManager.RemoveAllDelegates();
         // Clearing the target makes the next single selection count as a new object in
         // IsValidToShowSelectionMenuManager, even if it is the same one.
         _targetSelectable = null;
      }
      /// <summary>
      /// Passes the chosen ApplyTo to the camera controller for every handler; only the
      /// "WallResize" handler is also notified of the change.
      /// </summary>
      private void OnApplyToDropdownItemClicked(SelectElementViewHandler viewHandler, ApplyTo applyTo)
      {
         CameraController.self.SetApplyTo(applyTo);
         if (viewHandler.viewHandlerName == "WallResize")
         {
            SelectElementFreeDelegatesHandler.OnWallResizeApplyToChange(viewHandler);
         }
      }

      /// <summary>
      /// If theres 1..n selected objects, then we need to check if
      /// theyre not the same group (force to show sketch object options in that case)
      /// </summary>
      private void CheckForChangeSelectionGroup()
      {
         if (_selectionMenuManager.hasGroup)
         {
            if (AreSelectedObjectsHasDifferentGroup())
            {
               if (_selectionMenuManager.currentGroup != SelectionGroupType.SKETCHOBJECT)
               {
                  _selectionMenuManager.HideCurrentViewHandler();
                  _selectionMenuManager.SetGroupAndShowOpenerToggles(SelectionGroupType.SKETCHOBJECT);
               }
            }
            else
            {
               if (_targetSelectable.accordionInfo.selectAccordionGroup != _selectionMenuManager.currentGroup)
               {
                  _selectionMenuManager.HideCurrentViewHandler();
                  _selectionMenuManager.SetGroupAndShowOpenerToggles(_targetSelectable.accordionInfo.selectAccordionGroup);
               }
            }
         }
      }

      /// <summary>
      /// The Resize opener is available only for zero or one selected object. When the tracker
      /// reports items added or removed and at least one item is still selected,
      /// ShowSelectionMenuManager runs unconditionally. It binds to selectedObjects[0], which is
      /// how a multi-selection gets a menu.
      /// </summary>
      void HandleMultiResizeSelectionUI()
      {
         SketchStructure structure = _sketchStructure;
         SelectElementViewHandler resizeHandler = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName("Resize");
         int selected = structure.selectedObjects.Count;

         resizeHandler.isOpenerAvailable = selected < 2;

         if (structure.selectedTracker.HasNewItem() || structure.selectedTracker.HasRemovedItem())
         {
            if (selected > 0)
            {
               ShowSelectionMenuManager();
            }
         }
      }

      private void SetupSelectionMenuDelegates()
      {
         // Clears any panel-position delegate; this class places the panel itself in
         // ShowSelectionMenuManager and in the per-frame callback.
         _selectionMenuManager.SetPanelPositionDelegate(null);
         _selectionMenuManager.SetAllOpenerToggleOpenDelegate(OnToggleOpen);
         _selectionMenuManager.SetAllOpenerToggleCloseDelegate(OnToggleClose);
         _selectionMenuManager.SetAllApplyToDropDownsDelegate(OnApplyToDropdownItemClicked);
         // The "Room" option is taken out of the apply-to dropdowns for every handler bound here.
         _selectionMenuManager.RemoveOptionFromApplyToDropDown("Room");

         _selectionMenuManager.SetAllApplyToViewHandlersDelegate();
      }

      /// <summary>
      /// Moves a copy of the selection panel's rect so its center is at atPosition, then returns
      /// the given rects that it overlaps. Passing true to Overlaps lets rects with negative width
      /// or height still be tested.
      /// </summary>
      private Rect[] GetOverlappingRectFromSelectionMenuToggles(Vector3 atPosition, params Rect[] otherRects)
      {
         var overlapped = new List<Rect>();

         Rect selectionPanelRect = _selectionMenuManager.selectionView.selectionPanel.rect;
         selectionPanelRect.center = atPosition;

         int othersLength = otherRects.Length;
         for (int i = 0; i < othersLength; i++)
         {
            Rect r = otherRects[i];
            if (selectionPanelRect.Overlaps(r, true))
            {
               overlapped.Add(r);
            }
         }

         return overlapped.ToArray();
      }

      /// <summary>
      /// Converts each active dimension object to an axis-aligned rect by taking the min and max
      /// over its four world corners. Dividing the size keeps xMin and yMin, so the rect shrinks
      /// toward its lower-left corner. Example: corners spanning x 100 to 300 with a scale factor
      /// of 2 give xMin 100 and width 100, so xMax becomes 200.
      /// </summary>
      private Rect[] GetSelectedMeasurementsRect()
      {
         List<DimensionObject> dimObjs = DimensionObject.pool.GetAllActiveItems();
         int dimObjsLength = dimObjs.Count;

         Rect[] _rects = new Rect[dimObjsLength];

         for(int i = 0; i < dimObjsLength; i++)
         {
            Rect rect = new Rect();
            var rectT = dimObjs[i].rectTransform;

            Vector3[] wordlCorners = new Vector3[4];
            rectT.GetWorldCorners(wordlCorners);

            rect.xMin = Mathf.Min(wordlCorners[0].x, wordlCorners[1].x, wordlCorners[2].x, wordlCorners[3].x);
            rect.xMax = Mathf.Max(wordlCorners[0].x, wordlCorners[1].x, wordlCorners[2].x, wordlCorners[3].x);
            rect.yMin = Mathf.Min(wordlCorners[0].y, wordlCorners[1].y, wordlCorners[2].y, wordlCorners[3].y);
            rect.yMax = Mathf.Max(wordlCorners[0].y, wordlCorners[1].y, wordlCorners[2].y, wordlCorners[3].y);

            // Scale back
            rect.size /= UIHelper.canvasScaleFactor;
            _rects[i] = rect;
         }

         return _rects;
      }

      /**
       * When clicking in corners, the panel must be adjusted accordingly
       */
      private Vector3 ComputeBestSelectionMenuPanelPosition(float mult)
      {
         float xWindowRatio = _onShowPointerPosition.x / Screen.width;  // 0 <= n <= 1
         float yWindowRatio = _onShowPointerPosition.y / Screen.height; // 0 <= n <= 1

         float margin = 0.1f;
         float offsetPixels = TOGGLES_POS_OFFSET * mult * UIHelper.dpiRatio;

         // Assigning a Vector2 resets z to zero and restores the default signs before either flip
         // is applied.
         _lastOffset = new Vector2(offsetPixels, -offsetPixels);

         if (xWindowRatio > 1 - margin)
            _lastOffsetX = -offsetPixels;
         if (yWindowRatio < 1 - margin)
            _lastOffsetY = offsetPixels;

         return _onShowPointerPosition + _lastOffset;
      }

      /// <summary>
      /// Axis 0 is x and axis 1 is y. An empty array returns 0, which callers avoid by checking the
      /// length first. Otherwise it takes the largest center along the axis when positive and the
      /// smallest when not.
      /// </summary>
      private float GetBestCenterAxisValueFromRects(int axis, bool positive, params Rect[] rects)
      {
         int rectsLength = rects.Length;
         if (rectsLength == 0)
            return 0f;

         // Pick biggest give center at axis
         float centerAxisValue = rects[0].center[axis]; //In screen space, not canvas
         var rectSizeAxis = rects[0].size[axis] * 0.5f;

         for (int i = 1; i < rectsLength; i++)
         {
            Rect r = rects[i];
            float axisValue = r.center[axis];
            // The half-size kept after the loop is that of the last rect in the array, not
            // necessarily of the rect whose center was chosen.
            rectSizeAxis = r.size[axis] * 0.5f;

            if (positive)
            {
               centerAxisValue = Mathf.Max(centerAxisValue, axisValue);
            }
            else
            {
               centerAxisValue = Mathf.Min(centerAxisValue, axisValue);
            }
         }

         // Scale back to canvas space
         var panelRectSize = _selectionMenuManager.selectionView.selectionPanel.sizeDelta;
         float panelSize = panelRectSize[axis] / 2;
         // Half the panel's sizeDelta is always added, while the rect half-size is added or
         // subtracted by direction, and both are scaled by dpiRatio. Example: centers 100 and 200,
         // last half-size 20, panel half-size 60, dpiRatio 1: positive gives 200 + 80 = 280, and
         // negative gives 100 + 40 = 140.
         centerAxisValue += ((positive ? 1 : -1) * rectSizeAxis + panelSize) * UIHelper.dpiRatio;

         return centerAxisValue;
      }

      /// <summary>
      /// Scans the selection in order and returns the first cached wall reference, or null when no
      /// selected object has one. The "WallResize" and "WallHide" callers use its wall directly, so
      /// they need a selected wall.
      /// </summary>
      private WallReference GetSelectedFirstWallReference()
      {
         List<Selectable> selected = _sketchStructure.selectedObjects;
         int selectedCount = selected.Count;

         for (int i = 0; i < selectedCount; i++)
         {
            WallReference wRef = selected[i].entity.cached.wallReference;
            if (wRef != null)
               return wRef;
         }

         return null;
      }

      /// <summary>
      /// Returns a screen position for the panel and sets the view's anchor as a side effect. The
      /// room branch returns early, without the y clamp. For an object rect lying wholly outside
      /// the screen, y is set to float.MinValue instead of being clamped.
      /// </summary>
      private Vector3 GetSelectionMenuPanelPosition()
      {
         // Get default position
         Vector3 panelPosition = _selectionMenuManager.selectionView.selectionPanelPosition;
         SceneElement _selectedObject = _targetSelectable?.sceneElement;
         List<Selectable> selected = _sketchStructure.selectedObjects;
         ScreenBoundable _boundable = null;

         // A quarter inch of gap between the panel and the pointer or object edge, converted to
         // pixels.
         float offset = ScalarConversion.InchesToPixels(0.25f);

         var view = _selectionMenuManager.selectionView;

         // When selecting a room label, we want to display the options
         // at the side, instead of displaying at left/right of the object
         if (_selectedObject != null && _selectedObject.IsRoom && selected.Count > 0)
         {
            // Get rect
            Vector3 pointerPos = _onShowPointerPosition;
            // The panel goes on the side with more room. Example: on a 1000-wide screen with the
            // pointer at x 300, 700 > 300, so the panel starts at 300 + offset with a TOPLEFT
            // anchor.
            if (Screen.width - pointerPos.x > pointerPos.x)
            {
               panelPosition.x = pointerPos.x + offset;
               view.ChangeAnchorPosition(UIAnchor.TOPLEFT);
            }
            else
            {
               panelPosition.x = pointerPos.x - offset;
               view.ChangeAnchorPosition(UIAnchor.TOPRIGHT);
            }

            panelPosition.y = pointerPos.y;
            return panelPosition;
         }

         // Check if is "invalid position" i.e. will be shown outside of window
         bool isInvalidPosition = false;
         bool isTop;

         UIAnchor anchor = UIAnchor.ALLSTRETCH;

         // When is no Object2D (i.e. room/wall)
         if (selected.Count > 0 && (_boundable = selected[0].screenBoundable) != null)
         {
            // Check if is in bounds
            Rect rect = _boundable.GetScreenRect();
            // A near-zero rect returns the view's default position unchanged, and the anchor is
            // left as it was.
            if (rect.width < 0.001f || rect.height < 0.001f)
            {
               // fail-safe for invalid sizes - this shouldnt happen, anyway
               return panelPosition;
            }

            // Check if top or bottom relative to center
            isTop = rect.center.y >= Screen.height / 2f;
            panelPosition = rect.center;

            // Each flag is true when the rect lies wholly beyond one screen edge on that axis,
            // such as both its yMin and yMax being below 0.
            bool overlapsAlongAxisY = (rect.yMin < 0 && rect.yMax < 0) || (rect.yMax > Screen.height && rect.yMin > Screen.height);
            bool overlapsAlongAxisX = (rect.xMin < 0 && rect.xMax < 0) || (rect.xMax > Screen.width && rect.xMin > Screen.width);
            isInvalidPosition = overlapsAlongAxisY || overlapsAlongAxisX;

            // Is too close to screen border (left/right)
            float min = rect.xMin - offset;
            float max = rect.xMax + offset;
            // Compares the room right of the padded rect with the room left of it. Example: on a
            // 1000-wide screen with a rect spanning x 200 to 400 and an offset of 24, max is 424
            // and min is 176; 576 > 176, so x becomes 424.
            bool window_has_space_on_right = Screen.width - max > min;

            panelPosition.x = window_has_space_on_right ? max : min;
            // The has-space-on-right flag is passed as isLeft, so a panel placed to the right of
            // the object gets a LEFT anchor.
            anchor = GetAnchor(isTop, window_has_space_on_right);
         }
         else // No walls selected, therefore, we offset from pointer position
         {
            // Get the best position based in the measures' rects
            var dimRects = GetSelectedMeasurementsRect();
            // This call writes _lastOffset, which the overlap correction below reads through
            // _lastOffsetX, so it has to come first.
            panelPosition = ComputeBestSelectionMenuPanelPosition(1);

            // From these dimensions rects, get the ones overlaping the selection panel toggles
            // then, get the biggest (outter) value from those rect, putting the panel at
            // the "right/left" (depending of the mouse is led by offset) at the relative Y position
            var dimOverlappedRects = GetOverlappingRectFromSelectionMenuToggles(panelPosition, dimRects);
            if (dimOverlappedRects.Length > 0)
            {
               // A non-negative x offset means the panel sits right of the pointer, so it is
               // pushed past the rightmost overlapping label. Otherwise it is pushed past the
               // leftmost one.
               panelPosition.x = GetBestCenterAxisValueFromRects(0, _lastOffsetX >= 0, dimOverlappedRects);
            }


            // Check if offsetting the objet to the right overflows screen
            isTop = panelPosition.y >= Screen.height;

            anchor = GetAnchor(isTop, panelPosition.x < Screen.width / 2);
         }

         view.ChangeAnchorPosition(anchor);

         // Fix y to be inside boundaries
         if (!isInvalidPosition)
         {
            float scale = UIHelper.canvasScaleFactor;
            float height = Toolbar.self.toolBarHeight + 10;
            float menuHeight = view.menuWindowSize.y;
            float openerHeight = view.openerTogglesViewSize.y;

            // Top anchors near the top and bottom anchors near the bottom reserve extra room equal
            // to the menu height minus twice the opener height. Example with scale 1, toolbar 50
            // (so 60 with the margin), opener 40 and menu 200: a top anchor gives a minimum of 100
            // + 120 = 220, and on an 800-high screen a non-bottom anchor gives a maximum of 700.
            float offsetY = (isTop && (anchor == UIAnchor.TOPLEFT || anchor == UIAnchor.TOPRIGHT)) ? scale * (menuHeight - openerHeight * 2) : 0;
            float minYClamp = scale * (openerHeight + height) + offsetY;

            float offsetMaxYClamp = (!isTop && (anchor == UIAnchor.BOTTOMRIGHT || anchor == UIAnchor.BOTTOMLEFT)) ? scale * (menuHeight - openerHeight * 2) : 0;
            float maxYClamp = Screen.height - (scale * (openerHeight + height) + offsetMaxYClamp);

            panelPosition.y = Mathf.Clamp(panelPosition.y, minYClamp, maxYClamp);
         }
         else
         {
            // A rect wholly off screen sends the panel to float.MinValue on y, placing it far
            // below the visible area.
            panelPosition.y = float.MinValue;
         }

         return panelPosition;
      }

      /// <summary>
      /// Maps the two flags to one of four corner anchors; ALLSTRETCH is only the initial value and
      /// is never returned.
      /// </summary>
      private UIAnchor GetAnchor(bool isTop, bool isLeft)
      {
         UIAnchor anchor = UIAnchor.ALLSTRETCH;

         if (isLeft)
         {
            anchor = isTop ? UIAnchor.TOPLEFT : UIAnchor.BOTTOMLEFT;
         }
         else
         {
            anchor = isTop ? UIAnchor.TOPRIGHT : UIAnchor.BOTTOMRIGHT;
         }

         return anchor;
      }

      /// <summary>
      /// Returns the game object for the element's kind, testing the kinds in a fixed order. It
      /// logs and returns null when the selectable has no scene element, and returns null for kinds
      /// not listed. For walls it also removes other selected objects from the selection before
      /// returning.
      /// </summary>
      private GameObject GetSelectedObject(Selectable selectable)
      {
         SceneElement element = selectable.sceneElement;

         if (element == null)
         {
            Debug.Log("Not a recognizable scene element");
            return null;
         }

         if (element.IsWall)
         {
            // If is wall, remove (obj collider) other selected objects if it has, because it messes with the cam raycast
            GetSelectedObjects.RemoveObjOnSelection(selectable, _sketchStructure);
            return element.wall.gameObject;
         }
         else if (element.IsDoor)
         {
            return element.door.gameObject;
         }
         else if (element.IsWindow)
         {
            return element.window.gameObject;
         }
         else if (element.IsOpening)
         {
            return element.opening.GetGameObject();
         }
         else if (element.IsPlaceobject)
         {
            return element.placeobject.gameObject;
         }
         else if (element.IsColumn)
         {
            return element.column.gameObject;
         }
         else if (element.IsRoom)
         {
            return element.floor.gameObject;
         }
         else if (element.IsStairs)
         {
            return element.stairs.gameObject;
         }
         else if( element.IsBench)
         {
            return element.bench.gameObject;
         }
         return null;
      }

      /// <summary>
      /// Called when opening from sel menu
      /// </summary>
      private void OnToggleOpen(SelectElementViewHandler viewHandler)
      {
         CameraController cameraController = CameraController.self;
         Selectable target = _targetSelectable;

         switch (viewHandler.viewHandlerName)
         {
            case "Copy":
               // When the object has ObjectInfo, the info's game object is copied; otherwise the
               // raw object is copied.
               GameObject src = GetSelectedObject(target);
               var info = CameraController.GetObjectInfo(src);
               // Check if has sketch object info, if not, its a wall selected
               if (info != null)
               {
                  cameraController.copyPasteController.Copy(info.gameObject);
               }
               else
               {
                  cameraController.copyPasteController.Copy(src);
               }
               break;
            case "Paste":
               GameObject curr = GetSelectedObject(target);
               var currInfo = CameraController.GetObjectInfo(curr);

               // Paste uses the same source choice as Copy and places the new object relative to
               // the point where the paste click started.
               GameObject newObj = cameraController.copyPasteController.Paste(currInfo != null ? currInfo.gameObject : curr);

               Vector3 worldStartPos = _sketchStructure.GetWorldClickPosition(_sketchStructure.input.clickStartPasteScreenPosition);
               ObjectInfo newInfo = CameraController.GetObjectInfo(newObj);

               KitchenBench base_bench = currInfo != null ? currInfo.GetKitchenBench() : null;

               if (newInfo != null)
               {
                  // The pasted object keeps the source's height, or takes currInfo.dimensions.y
                  // when the source has a kitchen bench. The y of the start position is
                  // overwritten only when the new object has ObjectInfo.
                  float y = curr.transform.position.y;

                  if (currInfo != null && base_bench != null)
                  {
                     y = currInfo.dimensions.y;
                  }
                  worldStartPos.y = y;

                  // Needs to remove duplicated 2D dims becaues its pasted with same values
                  GetSelectedObjects.RemoveObjOnSelection(target,_sketchStructure);
               }

               cameraController.MovePastedObject(newObj, curr, worldStartPos, true);

               if (base_bench != null && currInfo != null)
               {
                  // After the paste is moved, the source object's holes are updated again when it
                  // has a kitchen bench.
                  currInfo.UpdateHoles();
               }
               break;

            case "Delete":
               // The flag makes Update return early until it is cleared elsewhere, so the menu
               // stays hidden during the delete.
               _sketchStructure.isDeleteSelectedObjectDirty = true;
               HideSelectionMenuManager();
               break;
            case "Swing":
               ToggleDoorSwing();
               viewHandler.SetOpenerIsOnValue(false);
               break;
            case "Hinge":
               ToggleDoorHinge();
               viewHandler.SetOpenerIsOnValue(false);
               break;
            case "StairsReverse":
               ReverseStairs();
               viewHandler.SetOpenerIsOnValue(false);
               break;
            case "WallResize":
               ((SelectElementFreeViewHandler)viewHandler).SetMainObject(GetSelectedFirstWallReference().wall.gameObject);

               SelectElementFreeDelegatesHandler.OnWallResizeOpen(viewHandler);
               ShowWallHeightIndicators();
               break;
            case "WallCurve":
               ShowCurvingHandle();
               HideSelectionMenuManager();
               break;
            case "ShowIn3D":
               ShowOpeningIn3D();
               HideSelectionMenuManager();
               break;
            case "BayWindow":
               // Hides the apply-to dropdown panel before the bay window helper opens.
               _selectionMenuManager.selectionView.SetApplyToDropdownPanelActive(false);
               BayWindowUIHelper.OnToggleOpen(viewHandler);
               break;
            case "AddDoor":
               cameraController.poController.RequestSketchTapOpeningDrop(POType.DOOR, _sketchStructure);
               viewHandler.SetOpenerIsOnValue(false);
               break;
            case "WallHide":
               // The same WallHide call is made on close when InvokeSpecialCloseActions is set, so
               // open and close apply the call once each.
               SelectionMenuDelegate3D _delegate = new SelectionMenuDelegate3D();
               _delegate.WallHide(GetSelectedFirstWallReference().wall);
               break;
            case "AddWindow":
               cameraController.poController.RequestSketchTapOpeningDrop(POType.WINDOW, _sketchStructure);
               viewHandler.SetOpenerIsOnValue(false);
               break;
            case "Resize":
               // Stairs and Object2D items get ResizableEdges attached only once and tracked in
               // resizedTracker. Their ObjectInfo then drives the resize data, and the rotation
               // widget is removed. Raw openings are bound directly to the resize handler. Both
               // paths add the resize listener after mesh update and refresh the resize data on
               // the next frame.
               cameraController.scaleWidget.isUsingScaleWidget = false;

               var entity = target.entity; 
               Stairs2D stairsRef = entity.GetComponent<Stairs2D>();
               RawOpening RawOpeningRef = entity.GetComponent<RawOpening>();
               Object2D object2D = entity.GetComponent<Object2D>();

               if (stairsRef != null || object2D != null)
               {
                  bool isValid = entity.GetComponent<ResizableEdges>() != null;
                  if (!isValid)
                  {
                     Resize2DObjectsAndStairs.AttachWidget(target, _sketchStructure);
                     _sketchStructure.resizedTracker.AddComponent(target.entity.GetComponent<ResizableEdges>());
                  }

                  ObjectInfo resizeInfo = stairsRef != null ? stairsRef.stairs3D.GetObjectInfo() : object2D != null ? object2D.objectInfo : null;
                  SelectionMenuDelegate3D.SetResizeObjectData(resizeInfo, viewHandler as SelectElementResizeViewHandler);
                  MainSystem.shared.selected2DObj = resizeInfo.gameObject;

                  (target.select as SelectObjectInfo).DestroyRotationWidget();
               }
               else if (RawOpeningRef != null)
               {
                  SelectElementResizeViewHandler resizeViewHandler = viewHandler as SelectElementResizeViewHandler;
                  resizeViewHandler.SetMainObject(GetSelectedObject(_targetSelectable));
                  MainSystem.shared.selected2DObj = resizeViewHandler.GetGameObject();
                  SelectionMenuDelegate3D.Instance.SetResizeViewHandler2D(viewHandler);
               }

               cameraController.postRenderController.AddPostMeshCallbacks(
                  () => { _selectionMenuManager.AddResizeListener(viewHandler); }
               );

               Utils.CallMethodNextFrame(() =>
               {
                  SelectionMenuDelegate3D.Instance.UpdateResizeData();
               });

               break;
         }
      }

      /// <summary>
      /// Called when closing from sel menu manager,
      /// for example selecting the same opener active action, this function
      /// will be called to serve automatically the toggle OFF
      /// </summary>
      private void OnToggleClose(SelectElementViewHandler viewHandler)
      {
         // Currently closing only has special handlers
         if (viewHandler != null)
         {
            switch (viewHandler.viewHandlerName)
            {
               case "WallResize":
                  SelectElementFreeDelegatesHandler.OnWallResizeClose(viewHandler);
                  break;
               case "BayWindow":
                  BayWindowUIHelper.OnToggleClose(viewHandler);
                  break;
               case "WallHide":
                  // WallHide is reapplied on close only when the manager asks for special close
                  // actions.
                  if (_selectionMenuManager.InvokeSpecialCloseActions)
                  {
                     SelectionMenuDelegate3D _delegate = new SelectionMenuDelegate3D();
                     _delegate.WallHide(GetSelectedFirstWallReference().wall);
                  }
                  break;
               case "Support":
                  SelectElementApplyToDelegatesHandler.OnStairSupportClose(viewHandler);
                  break;
            }
         }
      }

      /// <summary>
      /// Swing calls ToggleDoor with its hinge flag off and Hinge calls it with the flag on;
      /// ToggleDoor's symmetry checks can override the flag.
      /// </summary>
      private void ToggleDoorSwing()
      {
         ToggleDoor();
      }
      private void ToggleDoorHinge()
      {
         ToggleDoor(true);
      }

      /// <summary>
      /// Side-symmetric doors only flip their hinge end and end-symmetric doors only flip their
      /// swing side, whatever the flag, so Swing and Hinge act the same on them. Other doors always
      /// flip the swing side, and also flip the hinge when the flag is set. The wall is then marked
      /// for update, and the door's 2D representation is refreshed after mesh update.
      /// </summary>
      private void ToggleDoor(bool toggleHinge = false)
      {
         List<Selectable> items = _sketchStructure.selectedObjects;
         for (int i = 0; i < items.Count; i++)
         {
            Selectable e = items[i];
            if (e != null)
            {
               var doorRef = e.entity.cached.doorReference;
               if (doorRef != null)
               {
                  bool isSideSymmetric = doorRef.door.IsSideSymmetric();
                  bool isEndSymmetric = doorRef.door.IsEndSymmetric();

                  if (isSideSymmetric)
                  {
                     doorRef.door.ToggleHingeAtStart();
                  }
                  else if (isEndSymmetric)
                  {
                     doorRef.door.ToggleSwingSide();
                  }
                  else
                  {
                     if (toggleHinge)
                     {
                        doorRef.door.ToggleHingeAtStart();
                     }

                     doorRef.door.ToggleSwingSide();
                  }
                  doorRef.opening.wall.NeedUpdate();

                  CameraController.self.postRenderController.AddPostMeshCallbacks(
                     () =>
                     {
                        CreateDoorRepresentations.UpdateDoorReference(doorRef, _sketchStructure.initialCam.unityCamera);
                     });
               }
            }
         }
      }

      /// <summary>
      /// Works only with a single selected wall. Creates a curve handle under wallHolder at the
      /// midpoint of the wall's first arc, turned to follow the wall, and makes it the only
      /// selection.
      /// </summary>
      private void ShowCurvingHandle()
      {
         float handleMagnifier = 1;

         if (_sketchStructure != null && _sketchStructure.selectedObjects.Count == 1)
         {
            WallReference wRef = _sketchStructure.selectedObjects[0].entity.GetComponent<WallReference>();

            if (wRef != null)
            {
               Wall wall = wRef.wall;

               // Add handlewidget
               HandleWidget hw = HandleWidget.Create(WidgetType.CurveHandle);
               W2DUtils.GetTransform(hw).SetParent(_sketchStructure.wallHolder.transform);

               hw.AttachWallReference(wRef);

               Vector3 startPt = wRef.wall.startPt;
               Vector3 dir = wRef.wall.endPt - startPt;
               dir.Normalize();

               // Vector3.Angle is unsigned (0 to 180) and the check reduces to dir.z > 0, which
               // then negates it into a signed yaw. Example: dir (0.707, 0, 0.707) gives 45, which
               // becomes -45.
               float angle = Vector3.Angle(Vector3.right, dir);
               if ((dir.x > 0 && dir.z > 0) || (dir.x < 0 && dir.z > 0))
               {
                  angle = -angle;
               }
               hw.SetPos(wall.wallVecs[0].arcMidPt);
               hw.go.transform.rotation = Quaternion.Euler(new Vector3(0, angle, 0));

               hw.AddSelectableHandleOnStructure(_sketchStructure);

               Vector3 localScale = W2DUtils.GetTransform(hw).localScale;
               localScale = localScale * UIHelper.canvasScaleFactor * handleMagnifier;
               W2DUtils.GetTransform(hw).localScale = localScale;
               Selectable s = hw.GetSelectable();
               (s.highlight as HighlightWidget).SetHighlightColor(UIThemeBindExtension.Get_SELECTION_BackgroundNormal());
               // Giving the first selectable the default accordion info means selecting the handle
               // does not open the selection menu.
               s.accordionInfo = Selectable.defaultAccordionInfo;

               // Each new selectable wraps the previous one: the move selectable, then
               // SelectHandleWidget around it. The outermost one is placed in the selection.
               s = hw.entity.AddSelectable(new MoveSelectedWallCurveWidget(hw, wRef, _sketchStructure.selectables));
               s = hw.entity.AddSelectable(new SelectHandleWidget(s, wRef));

               hw.AddWidgetOnStructure(_sketchStructure);
               // The selection is replaced by the handle and marked dirty so the structure treats
               // it as a new selection.
               _sketchStructure.ClearSelectedObjects();
               _sketchStructure.selectedObjects.Add(s);
               _sketchStructure.isSelectedObjectDirty = true; ;
               _sketchStructure.showCurvingHandleWidget = true;

               // Curve measurements are shown on the next frame, and only when the wall has a
               // MeasureView.
               Utils.CallMethodNextFrame(() =>
               {
                  var measure = wRef.entity.GetComponent<MeasureView>();

                  if (measure != null)
                     (measure.measurable as WallMeasurable).ShowCurveMeasurments();
               });
            }
         }
      }

      /// <summary>
      /// Works only with a single selected door, window or empty opening. It switches out of the 2D
      /// views into walkthrough, standing two units to one side of the opening at head height and
      /// looking at it, then selects the opening on the next frame.
      /// </summary>
      private void ShowOpeningIn3D()
      {
         if (_sketchStructure != null && _sketchStructure.selectedObjects.Count == 1)
         {
            Opening op = null;
            DoorReference doorRef = _sketchStructure.selectedObjects[0].entity.GetComponent<DoorReference>();
            WindowReference windowRef = _sketchStructure.selectedObjects[0].entity.GetComponent<WindowReference>();
            EmptyOpeningReference emptyOpeningRef = _sketchStructure.selectedObjects[0].entity.GetComponent<EmptyOpeningReference>();

            // The checks run in sequence without else, so a later match overrides an earlier one;
            // an empty opening wins over a window, and a window over a door.
            if (doorRef != null)
               op = doorRef.door.opening;
            if (windowRef != null)
               op = windowRef.window.opening;
            if (emptyOpeningRef != null)
               op = emptyOpeningRef.opening;

            if (op != null)
            {
               float distance = 2f;
               CameraController controller = CameraController.self;

               // Get storey height
               float headHeight = controller.HeadHeight;
               float storeyHeight = controller.currentStorey.transform.position.y;

               Vector3 start, end;

               // Get Opening width
               op.GetWorldEndPoints(out start, out end);
               Vector3 opCenter = op.GetCenter();

               // Get Perpendicular orthogonal of wall to the left, that too is top down 2D, so y is forced to be zero
               Vector3 dir = (end - start).normalized;
               // Example: a wall running along +x, dir (1, 0, 0), gives (0, 0, -1), so the first
               // candidate stands two units toward -z from the opening's center.
               dir = new Vector3(dir.z, 0, -dir.x);

               Vector3 endPt = dir * distance + opCenter;

               // The look target's y is set to HeadHeight alone, while the standing point's y also
               // adds the storey height.
               opCenter.y = controller.HeadHeight;
               endPt.y = storeyHeight + headHeight;

               // If end point is not inside any room, we want to get the end point on the other hand
               if (!controller.IsPtInAnyRoom(endPt))
               {
                  dir = (end - start).normalized;
                  dir = new Vector3(-dir.z, 0, dir.x);

                  endPt = dir * distance + opCenter;
                  endPt.y = storeyHeight + headHeight;
               }

               // Close 2D related stuff
               controller.SetPreviewActive(false);
               controller.SetSketchActive(false);
               controller.SetAreaActive(false);
               controller.WalkthroughMode(endPt);


               controller.LookInDirection((opCenter - endPt).normalized);

               // We need this here otherwise if done before, it will not be cleared
               _sketchStructure.selectedObjects.Clear();

               Utils.CallMethodNextFrame(() =>
               {
                  SelectionMenuDelegate3D del = SelectionMenuDelegate3D.Instance;
                  // calling this again prevents misc issues with the 2d selection menu panel size not being updated
                  del.Setup();
                  SelectElementViewHandler viewHandler = del.selectionView.GetSelectElementViewHandler("Resize");
                  controller.Select(op.GetGameObject(), null, true, true, viewHandler);
                  del.ClearHighlights();
               });
            }
         }
      }

      /// <summary>
      /// Reverses every selected stairs that has a 3D counterpart; entries that are null or are not
      /// stairs are skipped.
      /// </summary>
      private void ReverseStairs()
      {

         List<Selectable> items = _sketchStructure.selectedObjects;
         for (int i = 0; i < items.Count; i++)
         {
            Selectable selectable = items[i];
            if (selectable != null)
            {
               Stairs2D stairs = selectable.entity.GetComponent<Stairs2D>();
               if (stairs != null && stairs.stairs3D != null)
               {
                  stairs.stairs3D.Reverse();
               }
            }
         }
      }

      /// <summary>
      /// For each selected wall, creates two new height indicators labelled A and B at its start
      /// and end points, 3.5 above the current storey's y. Each is parented under widgetHolder and
      /// registered on the structure. Indicators from earlier calls are not removed here.
      /// </summary>
      private void ShowWallHeightIndicators()
      {
         // Get selected wall
         if (_sketchStructure.selectedObjects.Count > 0)
         {
            foreach (Selectable obj in _sketchStructure.selectedObjects)
            {
               // Add the height indicator to the selected wall
               WallReference wallref = obj.entity.GetComponent<WallReference>();

               if (wallref != null)
               {
                  Wall curWall = wallref.wall;
                  HandleWidget indicatorA = HandleWidget.Create(WidgetType.WallHeightIndicator);
                  indicatorA.entity.core.transform.SetParent(_sketchStructure.widgetHolder.transform);

                  HandleWidget indicatorB = HandleWidget.Create(WidgetType.WallHeightIndicator);
                  indicatorB.entity.core.transform.SetParent(_sketchStructure.widgetHolder.transform);

                  indicatorA.AttachWallReference(wallref);
                  indicatorB.AttachWallReference(wallref);

                  TextMeshPro tmp = W2DUtils.GetGameObject(indicatorA).GetComponentInChildren<TextMeshPro>();
                  if (tmp != null)
                     tmp.text = "A";

                  tmp = W2DUtils.GetGameObject(indicatorB).GetComponentInChildren<TextMeshPro>();
                  if (tmp != null)
                     tmp.text = "B";

                  indicatorA.SetWidgetColor(UITheme.wall_height_indicator.color);
                  indicatorB.SetWidgetColor(UITheme.wall_height_indicator.color);

                  Vector3 startPt = curWall.startPt;
                  Vector3 endPt = curWall.endPt;

                  float heightOffset = 3.5f + CameraController.self.currentStorey.transform.position.y;
                  startPt.y = endPt.y = heightOffset;

                  indicatorA.go.transform.position = startPt;
                  indicatorB.go.transform.position = endPt;

                  indicatorA.AddWidgetOnStructure(_sketchStructure);
                  indicatorB.AddWidgetOnStructure(_sketchStructure);

                  // Setup this indicator to be relative from camera
                  indicatorA.go.GetComponent<ObjectScalerByCameraSize>().OnCreatePointIndicator();
                  indicatorB.go.GetComponent<ObjectScalerByCameraSize>().OnCreatePointIndicator();
               }
            }
         }
      }
   }
}
