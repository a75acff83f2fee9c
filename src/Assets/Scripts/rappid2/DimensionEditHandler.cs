/*
 * Shows a floating numeric editor over a selected dimension label in a 2D sketch and applies the
 * typed length to the measured element. CreateAndShowEditView hides any open editor, records the
 * DimensionObject, builds or reuses a single EditView, rebinds its listeners, highlights the
 * related walls and fills the field with the current length. LateUpdate then keeps the panel at
 * the label's screen position every frame. Turning a direction toggle on sends the value to
 * OnChangeDimension when that is set, or else to ApplyValueChange, which branches on the kind of
 * measurable. Pressing Enter without picking a direction shakes the panel. Repeated readings from
 * a connected distance device can fill the field, apply it and move on to the next wall side.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D;
using Walkthrough2D.Sketch;

public class DimensionEditHandler : MonoBehaviour, IAllowKeycode
{
    /// <summary>
    /// Holds references into one instantiated DimensionEditView prefab. The handler creates it
    /// lazily and reuses it across edits until Clean drops the reference.
    /// </summary>
    public class EditView
    {
        internal Transform transform;
        internal APEXInputField apexInputField;
        /// <summary>
        /// Forwards to the wrapped field, so it can only be used after Create has assigned
        /// apexInputField.
        /// </summary>
        internal InputField inputField { get => apexInputField.inputField; }
        internal APEXToggle[] toggleButtons;

        /// <summary>
        /// Loads the prefab from Resources, themes the input field and attaches a value protocol
        /// for the unit that is current at creation time. The view starts inactive under the camera
        /// controller's canvas, and Show activates it later.
        /// </summary>
        internal static EditView Create()
        {
            EditView editView = new EditView();

            GameObject g = Instantiate(Resources.Load<GameObject>("UI/DimensionEditView"));
            editView.transform = g.transform;

            editView.apexInputField = editView.transform.FindObject<APEXInputField>("InputFieldEditDimension");
            editView.ApplyFieldTheme();
            editView.apexInputField.AddEditValueProtocol(MonoSingleton<UnitConversionController>.Instance.GetCurrentUnit());

            // Toggles are gathered in hierarchy order. AddListeners casts each array index to
            // ExpandDirection, so reordering the prefab's toggle children changes which direction
            // each button applies.
            editView.toggleButtons = editView.transform.GetComponentsInChildren<APEXToggle>();

            editView.transform.gameObject.SetActive(false);
            // SetParent keeps the world transform by default, so the next line resets the local
            // scale to one under the canvas.
            editView.transform.SetParent(CameraController.self.newCanvas.transform);
            editView.transform.localScale = Vector3.one;


            return editView;
        }

        /// <summary>
        /// Sets every Text under the input field to normal style and the B2 theme. The theme text
        /// colour is assigned last, so it overrides any colour that ApplyB2 sets.
        /// </summary>
        private void ApplyFieldTheme() {
            foreach (Text textComponent in this.inputField.GetComponentsInChildren<Text>()) {
                textComponent.fontStyle = FontStyle.Normal;
                ApplyTextTheme.ApplyB2(textComponent);
                textComponent.color = UITheme.text_color.color;
            }
        }
    }

    public delegate void OnEnterPressed();

    private EditView _dimensionEditView;
    public EditView dimensionEditView { get => this._dimensionEditView; }

    [Range(1, 30)]
    public float inputFieldSize = 20;

    /// <summary>
    /// True from Show until Hide. Update uses it to decide whether Enter is handled and whether the
    /// distance device is polled.
    /// </summary>
    private bool _isEditingDimension;
    public bool IsEditingDimension { get => this._isEditingDimension; private set => value = _isEditingDimension; }

    /// <summary>
    /// Set by SetDimension when the target changes and cleared at the end of every LateUpdate, so
    /// only code that runs earlier in the same frame sees it as true.
    /// </summary>
    public bool hasNewDimensionObject { get; private set;}
    /// <summary>
    /// _dimensionObject is the current edit target. currentDimensionObject is the one whose label
    /// is hidden while the editor is open. Hide clears only currentDimensionObject, so reopening
    /// the same object still counts as new.
    /// </summary>
    DimensionObject _dimensionObject;
    DimensionObject currentDimensionObject;
    public DimensionObject dimensionObject { get => this._dimensionObject; }
    public DimensionMetaData dimensionData { get => this._dimensionData; }
    /// <summary>
    /// Null-safe view of the target's metadata. Most methods below test it to find out whether a
    /// target exists.
    /// </summary>
    DimensionMetaData _dimensionData {
        get {
            if (this._dimensionObject == null) {
                return null;
            }
            return this._dimensionObject.metaData;
        }
    }

    /// <summary>
    /// When assigned, this replaces the built-in ApplyValueChange. It receives the number in
    /// display units, because conversion to base units happens only inside ApplyValueChange.
    /// </summary>
    public Action<ExpandDirection, float> OnChangeDimension;

    /// <summary>
    /// Requires a target with metadata; otherwise it logs and leaves the view untouched. Existing
    /// listeners are removed before new ones are added so repeated calls do not stack handlers.
    /// RemoveListener also clears onEnterPressed, and AddListeners refills it.
    /// </summary>
    public void CreateEditView()
    {
        if (this._dimensionData == null)
        {
            Debug.Log("Dimension data has not been established!");
            return;
        }

        if (this._dimensionEditView == null)
        {
            this._dimensionEditView = EditView.Create();
        }

        this.RemoveListener();
        this.BindUI();
        this.AddListeners();
    }

    /// <summary>
    /// Hide runs first so the previous label is shown again and currentDimensionObject is cleared.
    /// SetDimension then always flags the target as new, and Show reads the length set here.
    /// </summary>
    public void CreateAndShowEditView(DimensionObject view) {
        this.Hide();
        this.SetDimension(view);
        CreateEditView();
        this.HighlightWallOfDimension();
        Show();
    }

    public void SetDimension(DimensionObject dimensionObject)
    {
        this._dimensionObject = dimensionObject;
        if (this.currentDimensionObject != this._dimensionObject)
        {
            this.hasNewDimensionObject = true;
            this.currentDimensionObject = this._dimensionObject;
        }
    }

    /// <summary>
    /// Applies only to wall-side dimensions that are not rise or run. If any selectable refers to
    /// the measured wall, the sketch selection is cleared first. The highlight itself is shown one
    /// frame later through CallMethodNextFrame.
    /// </summary>
    void HighlightWallOfDimension() {
        if (this._dimensionData == null) {
            return;
        }
        if (!(this._dimensionData.measurable is WallsideMeasurable measurable)) {
            return;
        }

        if (measurable.isRiseOrRun) {
            return;
        }

        Walkthrough2D.Sketch.SketchStructure sketcher = measurable.structure as Walkthrough2D.Sketch.SketchStructure;
        Wall wall = measurable.wall;

        foreach (Walkthrough2D.Selectable e in sketcher.selectables)
        {
            Walkthrough2D.WallReference wallRef = e.entity.GetComponent<Walkthrough2D.WallReference>();
            if (wallRef != null)
            {
                if (wallRef.wall == wall)
                {
                    Walkthrough2D.Sketch.SketchStructureExtensions.ClearSelectedObjects(sketcher);
                }
            }
        }

        // For a span, the walls are collected from the span start forward with NextInSpan(End). If
        // the start has no next wall, they are collected backward with PrevInSpan instead. For a
        // span that starts at A and continues to B and C, the set is {A, B, C} and each wall gets
        // highlighted. The HashSet keeps repeated walls from being added twice.
        Utils.CallMethodNextFrame(() => {
            if (measurable.IsSpan())
            {
                HashSet<Wall> wallsOfSpan = new HashSet<Wall>();
                WallVec wallvec = measurable.wallSide.GetWallVec().StartOfSpan();
                WallVec spanStart = wallvec;
                wallsOfSpan.Add(wallvec.wall);
                wallvec = wallvec.NextInSpan(WhichEnd.End);
                if (wallvec != null)
                {
                    for (; wallvec != null; wallvec = wallvec.NextInSpan(WhichEnd.End))
                    {
                        if (!wallsOfSpan.Contains(wallvec.wall))
                        {
                            wallsOfSpan.Add(wallvec.wall);
                        }
                    }
                } else
                {
                    wallvec = spanStart.PrevInSpan();
                    for (; wallvec != null; wallvec = wallvec.PrevInSpan())
                    {
                        if (!wallsOfSpan.Contains(wallvec.wall))
                        {
                            wallsOfSpan.Add(wallvec.wall);
                        }
                    }
                }
               

                if (wallsOfSpan.Count > 0)
                {
                    foreach(Walkthrough2D.WallReference wr in sketcher.walls)
                    {
                        if (wallsOfSpan.Contains(wr.wall))
                        {
                            wr.GetSelectable().highlight.Show();
                        }
                    }

                }
                wallsOfSpan.Clear();
                
                Debug.Log("Selected dimension is merged.");
                return;
            }
            // A dimension that is not a span highlights only the single wall it measures.
            foreach (Walkthrough2D.WallReference wr in sketcher.walls)
            {
                if (measurable.wall == wr.wall)
                {
                    wr.GetSelectable().highlight.Show();
                }
            }
            Debug.Log("Selected dimension is NOT merged.");
        });
    }


    /// <summary>
    /// buttonDirecton is computed by SetButtonAngle and read by SwapIndex. _prevLength holds the
    /// caption shown when the editor opened. autoExpandDirection remembers the last direction
    /// applied, starting at RIGHT, and device readings reuse it. isDoneShaking blocks overlapping
    /// shake animations.
    /// </summary>
    float buttonAngle;
    ButtonDirection buttonDirecton;
    string _prevLength = string.Empty;
    ExpandDirection autoExpandDirection = ExpandDirection.RIGHT;
    bool isDoneShaking = true;
    /// <summary>
    /// Expects CreateEditView to have run with a valid target, since it reads the length and angle.
    /// ResetToggle fires onValueChanged(false) on toggles that were on, and ApplyCallback ignores
    /// false. The caption is the length shown to three decimals and is kept in _prevLength for
    /// later comparison.
    /// </summary>
    public void Show()
    {
        SelectionMenuManager.Instance.ShowSelectionUI(false);
        this.ResetToggle();
        if (this.currentDimensionObject != null)
        {
            this.currentDimensionObject.ShowDimension(false);
        }
        this._dimensionEditView.transform.gameObject.SetActive(true);
        string caption;
        this._dimensionEditView.transform.SetAsLastSibling();
        this._dimensionEditView.apexInputField.SetToNumberPadCustom();
        caption = ScalarConversion.ShowAsDecimal(this._dimensionData.length,3);
        this._dimensionEditView.inputField.text = caption;
        this._prevLength = caption;

        this._dimensionEditView.apexInputField.Select();

       
        
        // Initial icon rotation follows the dimension angle, with no reversal yet because the
        // value is unchanged.
        SetButtonAngle(this._dimensionData.angle);
        this._isEditingDimension = true;
        Debug.Log("_isEditingDimension = true");
    }
    /// <summary>
    /// The direction class is always taken from the unreversed angle, so reversing changes only the
    /// icon rotation. For example, angle 90 with reverse sets each icon's world z rotation to 270
    /// while buttonDirecton stays VERTICAL.
    /// </summary>
    void SetButtonAngle(float angle, bool reverse = false)
    {
        buttonDirecton = this.GetButtonDirection(angle);
        if (reverse)
        {
            angle += 180;
        }
        for (int i = 0; i < _dimensionEditView.toggleButtons.Length; i++)
        {
            APEXToggle toggle = this._dimensionEditView.toggleButtons[i];
            Transform t = toggle.transform.FindObject<Transform>("Icon");
            Vector3 v = t.eulerAngles;
            v.z = angle;
            t.eulerAngles = v;
        }
    }
    bool populatedFromDisto = false;
    /// <summary>
    /// Does nothing when no view exists. With a view but no target, it calls CreateEditView (which
    /// returns early without metadata) and deactivates the panel. Otherwise it restores the
    /// selection UI and the hidden label and clears the editing state. _dimensionObject is kept, so
    /// LateUpdate keeps positioning the hidden panel.
    /// </summary>
    public void Hide()
    {
        populatedFromDisto = false;

        if (this._dimensionEditView == null)
        {
            return;
        }
        if (this._dimensionObject == null)
        {
            CreateEditView();
            this._dimensionEditView.transform.gameObject.SetActive(false);
            return;
        }
        SelectionMenuManager.Instance.ShowSelectionUI(true);
        this.RemoveListener();
        if (this.currentDimensionObject != null)
        {
            this.currentDimensionObject.ShowDimension(true);
        }
        this._dimensionEditView.apexInputField.DeactivateInputField();
        this._dimensionEditView.transform.gameObject.SetActive(false);
        this._prevLength = string.Empty;
        this._isEditingDimension = false;
        this.currentDimensionObject = null;
    }
    /// <summary>
    /// Projects the dimension object's world position through the metadata camera and places the
    /// panel at that screen point each LateUpdate.
    /// </summary>
    private void UpdatePosition()
    {
        if (this._dimensionEditView != null && this._dimensionObject != null)
        {
            if (this._dimensionEditView.transform == null)
            {
                CreateEditView();
            }

            if (this._dimensionData != null)
            {
                this._dimensionEditView.transform.position = this._dimensionObject.metaData.camera.WorldToScreenPoint(this._dimensionObject.transform.position);
            }
        }
    }

    /// <summary>
    /// Copying i into index gives each lambda its own value. Without the copy, every toggle would
    /// capture the loop variable and report the final count. Enter is wired to Shake, so Enter with
    /// no direction chosen prompts the user to pick one.
    /// </summary>
    void AddListeners()
    {
        for (int i = 0; i < this._dimensionEditView.toggleButtons.Length; i++)
        {
            int index = i;
            this._dimensionEditView.toggleButtons[i].onValueChanged.AddListener((flag) => {
                this.ApplyCallback((ExpandDirection) index, flag);
            });
        }


        this._dimensionEditView.apexInputField.ReApplyVirtualKeyboardDelegates();
        this._dimensionEditView.inputField.onValueChanged.AddListener(this.OnValueChanged);
        this._dimensionEditView.inputField.onEndEdit.AddListener(this.OnEndEdit);
        this.onEnterPressed += Shake;
    }

    /// <summary>
    /// RemoveAllListeners drops every listener on the toggles, not only those added by
    /// AddListeners. The input field handlers are removed individually.
    /// </summary>
    void RemoveListener()
    {
        for (int i = 0; i < this._dimensionEditView.toggleButtons.Length; i++)
        {
            this._dimensionEditView.toggleButtons[i].onValueChanged.RemoveAllListeners();
        }
        this._dimensionEditView.inputField.onValueChanged.RemoveListener(this.OnValueChanged);
        this._dimensionEditView.inputField.onEndEdit.RemoveListener(this.OnEndEdit);
        this.onEnterPressed = null;
    }

    /// <summary>
    /// Re-themes the toggles and the Border image each time the editor is created or reopened.
    /// </summary>
    void BindUI()
    {
        for (int i = 0; i < this._dimensionEditView.toggleButtons.Length; i++)
        {
            ApplyButtonTheme.ApplyDefaultToggleColor(this._dimensionEditView.toggleButtons[i]);
        }

        Image background = this._dimensionEditView.transform.FindObject<Image>("Border");
        background.Bind_Get_SELECTION_BackgroundNormal();
    }

    /// <summary>
    /// The direction check uses the protocol's finalValue rather than the raw text. The text passed
    /// in is then written back to the field.
    /// </summary>
    void OnEndEdit(string text)
    {
        EditValueProtocol inputProtocol = this._dimensionEditView.apexInputField.protocol as EditValueProtocol;

        string val = inputProtocol.finalValue;
        this.CheckButtonAngle(val);
        this._dimensionEditView.inputField.text = text;
    }

    void OnValueChanged(string text)
    {
        this.CheckButtonAngle(text);
    }

    /// <summary>
    /// When the text parses, the icons flip 180 degrees if the new number is smaller than the one
    /// shown on opening. For example, opened at "3.000" and typed "2.5" gives 2.5 &lt; 3, so the
    /// icons are reversed. Text that does not parse resets the icons to unreversed.
    /// </summary>
    void CheckButtonAngle(string value)
    {
        float number = 0;
        if(float.TryParse(value, out number))
        {
            float inputValue = this.GetTextValue(value);
            float prevValue = this.GetTextValue(this._prevLength);
            this.SetButtonAngle(this._dimensionData.angle, inputValue < prevValue);
        }
        else
        {
            this.SetButtonAngle(this._dimensionData.angle, false);
        }
    }

    /// <summary>
    /// Acts only when a toggle turns on. If the text still equals the opening caption, the exact
    /// stored length is used instead of the three-decimal caption. After applying, it records the
    /// direction for device readings, hides the editor and re-evaluates every active dimension
    /// label's visibility.
    /// </summary>
    void ApplyCallback(ExpandDirection direction, bool flag)
    {
        if (flag)
        {
            float val = (this._dimensionEditView.inputField.text.Equals(this._prevLength)) ? this._dimensionData.length : 
                this.GetTextValue(this._dimensionEditView.inputField.text);
            if (this.OnChangeDimension != null)
            {
                this.OnChangeDimension(direction, val);
            }
            else
            {
                this.ApplyValueChange(direction, val);
            }
            this.autoExpandDirection = direction;
            this.Hide();
            foreach(DimensionObject dimObject in DimensionObject.pool.GetAllActiveItems())
            {
                dimObject.EvaluateVisibility();
            }
        }
    }

    void ResetToggle()
    {
        for (int i = 0; i < _dimensionEditView.toggleButtons.Length; i++)
        {
            this._dimensionEditView.toggleButtons[i].isOn = false;
        }
    }

    /// <summary>
    /// Converts the value from display units to base measurement, then tries each measurable type
    /// in turn: room line widget, opening, curve and, for anything else, wall side. Each branch
    /// returns once handled, and the final branch expects a WallsideMeasurable.
    /// </summary>
    void ApplyValueChange(ExpandDirection direction, float value)
    {
        if (this._dimensionData == null)
        {
            return;
        }
        value = MonoSingleton<UnitConversionController>.Instance.GetBaseMeasurement(value);

        // The guide line positions are captured before ExpandRoom. The room reference is looked up
        // again next frame from the line widget's start wall room. The captured positions are
        // restored only if both still lie inside the room's flat mesh, and then the room is
        // selected.
        LineWidgetMeasurable lineMeasurable = this._dimensionData.measurable as LineWidgetMeasurable;
        if (lineMeasurable != null)
        {
            Walkthrough2D.Sketch.SketchStructure sketcher = lineMeasurable.sketcher;
            RoomDimensions roomDim = lineMeasurable.roomDim;
            RoomReference roomRef = roomDim.roomReference;
            ArchRoom room = roomDim.roomReference.archRoom;
            Vector3 hPtLastKnownGoodPosition = roomRef.archRoom.hLineLastKnownGoodPos;
            Vector3 vPtLastKnownGoodPosition = roomRef.archRoom.vLineLastKnownGoodPos;
            lineMeasurable.lineWidget.ExpandRoom(value, direction);

            Utils.CallMethodNextFrame(() => {
                RoomDimensions.Refresh(sketcher.roomDimensions);

                roomRef = roomDim.roomReference = sketcher.GetRoomReferenceOfRoom(lineMeasurable.lineWidget.startWallVec.room);

                if (roomRef != null)
                {
                    if (room.IsPointInFlatMesh(hPtLastKnownGoodPosition) && room.IsPointInFlatMesh(vPtLastKnownGoodPosition))
                    {
                        roomDim.roomReference.SetDimensionLineLastKnownGoodPosition(hPtLastKnownGoodPosition, vPtLastKnownGoodPosition);
                    }

                    sketcher.ClearSelectedObjects();
                    sketcher.selectedObjects.Add(roomDim.roomReference.GetSelectable());
                }
                else
                {
                    Debug.Log("Something went wrong with room recreation.");
                }
            });
            return;
        }


        OpeningMeasureable openingMeasurable = this._dimensionData.measurable as OpeningMeasureable;
        if (openingMeasurable != null)
        {
            Opening opening = openingMeasurable.opening;

            // Resizes by the difference from the current chord width. For example, width 0.9 and
            // value 1.2 gives delta 0.3: index 0 moves the end by +0.3, index 2 moves the start by
            // -0.3, and index 1 moves each side by 0.15.
            float delta = 0f;
            float previousSize = opening.ChordWidth();
            delta = value - previousSize;


            int index = (int)direction;
            // Index 1 grows both sides evenly, so only the one-sided directions are checked for a
            // swap against the opening's world start and end points.
            if (index != 1)
            {
                index = this.SwapIndex(direction, opening.GetWorldStartPt(), opening.GetWorldEndPt());
            }

            // StartResizeOpening and EndResizeOpening bracket the move, with undo type
            // ResizeOpening. The move uses the CameraController cached in Awake.
            ResizeHandler.StartResizeOpening(opening, UndoType.ResizeOpening, false);
            float newStart = opening.startDist;
            float newEnd = opening.endDist;
            switch (index)
            {
                case 0:
                    newEnd = opening.endDist + delta;
                    break;
                case 2:
                    newStart = opening.startDist - delta;
                    break;
                case 1:
                    delta /= 2f; 
                    newEnd = opening.endDist + delta;
                    newStart = opening.startDist - delta;
                    break;
            }

            controller.MoveOpening(opening, opening.wall, newStart, newEnd, opening.bottom, opening.top, false, true);

            MainSystem.shared.InformOpeningRefresh(opening, false);
            openingMeasurable.Refresh();
            ResizeHandler.EndResizeOpening(opening);
            Debug.Log("Expanded the room.");
            return;
        }



        int index2 = (int)direction;

        // A curve's length is set from the end chosen by SwapIndex, which here receives end before
        // start. An arc height is recorded for undo before the change and stored positive for side
        // index 0 and negative otherwise, then the neighbouring side lengths are fixed. Either
        // way, the curve rise/run overlay is destroyed and the selection cleared next frame.
        CurveMeasurable curveMeasurable = this._dimensionData.measurable as CurveMeasurable;
        if (curveMeasurable != null)
        {
            if (!curveMeasurable.isArcHeight)
            {
                index2 = this.SwapIndex(direction, curveMeasurable.side.end, curveMeasurable.side.start);

                curveMeasurable.side.SetLength(value, (WhichEnd)index2, 4);
            }
            else
            {
                var targetWall = curveMeasurable.measurable.wall;
                UndoAction.Add(UndoType.WallArcHeight, targetWall.gameObject, 0);
                if (curveMeasurable.side.GetSideIndex() == 0)
                    targetWall.sideArcHeight =    value;
                else
                    targetWall.sideArcHeight = - value;
                targetWall.FixNeighbouringSideLengths();
            }

            Utils.CallMethodNextFrame(() => {
                curveMeasurable.measurable.DestroyCurveRiseRun();
                curveMeasurable.measurable.sketcher.ClearSelectedObjects();
            });
            return;
        }

        WallsideMeasurable wallsideMeasurable = this._dimensionData.measurable as WallsideMeasurable;
        WallSide wallSide = wallsideMeasurable.wallSide;
        Wall wall = wallSide.wall;


        Walkthrough2D.Sketch.SketchStructure structure = wallsideMeasurable.structure as Walkthrough2D.Sketch.SketchStructure;
            Vector3 start = wallSide.start;
            Vector3 end = wallSide.end;
            if (wallsideMeasurable.isRiseOrRun)
            {
            if (wallsideMeasurable.riseOrRun == RiseOrRun.Rise)
            {
                wallSide.GetRisePoints(out start, out end);
            }
            else
            {
                wallSide.GetRunPoints(out start, out end);
            }
        }
        // Same end-before-start argument order as the curve branch, so the swap test runs on the
        // side's reversed vector.
        index2 = this.SwapIndex(direction, wallSide.end, wallSide.start);

        MeasureView dimView = null;

        // Finds the MeasureView on the entity of the measured wall and hides that wall's selection
        // visual.
        foreach (Walkthrough2D.Selectable e in structure.selectables)
        {
            Walkthrough2D.WallReference wallRef = e.entity.GetComponent<Walkthrough2D.WallReference>();
            if (wallRef != null)
            {
                if (wallRef.wall == wall)
                {
                    dimView = wallRef.entity.GetComponent<MeasureView>();
                    (e.select as Walkthrough2D.Sketch.SelectWall).Hide();
                }
            }
        }

        if (wallsideMeasurable.isRiseOrRun)
        {
            // Rise or run is set from the chosen end. If a MeasureView was found, its curve
            // rise/run overlay is destroyed next frame.
            wallSide.SetRiseOrRun(value, wallsideMeasurable.riseOrRun, (WhichEnd)index2);

            if (dimView != null)
            {
                Debug.Log("SetRiseOrRun has view");
                Utils.CallMethodNextFrame(() => {
                    (dimView.measurable as WallMeasurable).DestroyCurveRiseRun();
                });
            }
        }
        else
        {
            // Flags start at 4, and 1 or 2 is added depending on isShownByParentElement, so
            // SetLength receives 5 or 6.
            int options = 4;
            if (wallsideMeasurable.isShownByParentElement)
                 options = options | 1;
            else
                 options = options | 2;

            wallSide.SetLength(value, (WhichEnd)index2, options);

            Utils.CallMethodNextFrame(() => {
                structure.ClearSelectedObjects();
            });
        }
    }

    /// <summary>
    /// Only indices 0 and 2 can swap, and 1 is returned unchanged. The unit vector from startPt to
    /// endPt decides the swap: VERTICAL swaps when z &gt; 0, HORIZONTAL when x &gt; 0, SLANT_LEFT
    /// when x &gt; 0 and z &lt; 0, and SLANT_RIGHT when x &gt; 0 and z &gt; 0. For example,
    /// HORIZONTAL with index 0 from (0,0,0) to (4,0,0) gives x = 1, so it returns 2. Equal points
    /// divide zero by zero, every comparison fails and the index stays as it was.
    /// </summary>
    int SwapIndex(ExpandDirection expandDirection, Vector3 startPt, Vector3 endPt)
    {
        int index = (int)expandDirection;

        Vector3 displace = endPt - startPt;
        float dist = displace.magnitude;
        Vector3 direction = displace / dist;

        if (this.buttonDirecton == ButtonDirection.VERTICAL)
        {
            if (index == 0 && direction.z > 0) //right to left
            {
                this.SwapIndex(ref index);
            }
            else if (index == 2 && direction.z > 0) // left to right
            {
                this.SwapIndex(ref index);
            }
        }
        else if (this.buttonDirecton == ButtonDirection.HORIZONTAL)
        {
            if (index == 0 && direction.x > 0) //right to left
            {
                this.SwapIndex(ref index);
            }
            else if (index == 2 && direction.x > 0) // left to right
            {
                this.SwapIndex(ref index);
            }
        }
        else if (this.buttonDirecton == ButtonDirection.SLANT_LEFT)
        {
            if (index == 0 && direction.x > 0 && direction.z < 0) //right to left
            {
                this.SwapIndex(ref index);
            }
            else if (index == 2 && direction.x > 0 && direction.z < 0) // left to right
            {
                this.SwapIndex(ref index);
            }
        }
        else if (this.buttonDirecton == ButtonDirection.SLANT_RIGHT)
        {
            if (index == 0 && direction.x > 0 && direction.z > 0) //right to left
            {
                this.SwapIndex(ref index);
            }
            else if (index == 2 && direction.x > 0 && direction.z > 0) // left to right
            {
                this.SwapIndex(ref index);
            }
        }
        return index;
    }

    enum ButtonDirection : int
    {
        VERTICAL,
        HORIZONTAL,
        SLANT_LEFT,
        SLANT_RIGHT,
    }

    /// <summary>
    /// The angle is normalised with Utils.StandardAngle and rounded. 0 or 180 gives HORIZONTAL, and
    /// 90 or 270 gives VERTICAL. Above 90 and below 180, or above 270, gives SLANT_LEFT; every
    /// other value gives SLANT_RIGHT. For example, 45 is SLANT_RIGHT and 135 is SLANT_LEFT.
    /// </summary>
    ButtonDirection GetButtonDirection(float angle)
    {
        angle = Utils.StandardAngle(angle);
        int val = Mathf.RoundToInt(angle);
        if (val == 0 || val == 180)
        {
            return ButtonDirection.HORIZONTAL;
        }
        else if (val == 90 || val == 270)
        {
            return ButtonDirection.VERTICAL;
        }
        else if ((val > 90 && val < 180) || val > 270)
        {
            return ButtonDirection.SLANT_LEFT;
        }
        else
        {
            return ButtonDirection.SLANT_RIGHT;
        }
    }

    /// <summary>
    /// Swaps 0 and 2, and leaves every other index as it is.
    /// </summary>
    void SwapIndex(ref int index)
    {
        if (index == 0)
        {
            index = 2;
        }
        else if (index == 2)
        {
            index = 0;
        }
    }

    bool IsCurvedWall()
    {
        WallMeasurable wallMeasurable = this._dimensionData.measurable as WallMeasurable;
        if (wallMeasurable == null)
        {
            return false;
        }
        return wallMeasurable.wall.IsCurved();
    }

    /// <summary>
    /// Runs only when the DimensionPanel child exists and no shake is in progress, so repeated
    /// Enter presses neither stack tweens nor repeat the notification. The DOTween shake lasts 0.8
    /// seconds with snapping and fade-out, and its completion callback re-enables the next shake.
    /// </summary>
    void Shake()
    {
        RectTransform panelRectTransform = this._dimensionEditView.transform.FindObject<RectTransform>("DimensionPanel");
        if (panelRectTransform != null && this.isDoneShaking)
        {
            this.isDoneShaking = false;
            panelRectTransform.DOShakePosition(0.8f, 17, 11, 50, true, true).OnComplete(this.DoneShaking);
            NotificationController.ShowNonPersistent("Please select a direction to resize", "warning", UITheme.Colors.error_color.color);
        }
    }

    void DoneShaking()
    {
        this.isDoneShaking = true;
    }

    /// <summary>
    /// Parses through Utils.ReadFloat and discards the ref counter it updates.
    /// </summary>
    private float GetTextValue(string text)
    {
        int change = 0;
        return Utils.ReadFloat(text, ref change);
    }

    /// <summary>
    /// Cached in Awake. The opening branch and the distance-device polling depend on it, so both
    /// expect CameraController.self to exist before this component wakes.
    /// </summary>
    CameraController controller;
    void Awake()
    {
        controller = CameraController.self;
    }

    /// <summary>
    /// Enter invokes onEnterPressed only while a target exists and editing is active. Device
    /// readings are polled every frame while the device is connected and editing is active.
    /// </summary>
    void Update()
    {
        if (this._dimensionData != null)
        {
            if (Utils.WasEnterHit() && this._isEditingDimension) {
                this.onEnterPressed();
            }
        }

        if (this._dimensionEditView != null)
        {
            if (controller.leica.IsConnected && this._isEditingDimension)
            {
                this.SetLeicaValueToEditView();
            }

        }
    }

    /// <summary>
    /// Rebuilt by AddListeners to hold Shake and set to null by RemoveListener.
    /// </summary>
    public OnEnterPressed onEnterPressed;

    /// <summary>
    /// Runs only when the device reports a new distance, and clears that flag so each reading is
    /// handled once. The distance is shown rounded to three decimals and the field is refocused. A
    /// reading equal to the previous one applies the value with autoExpandDirection and opens the
    /// next side next frame; for example, 2.5 followed by 2.5 applies 2.5. A repeated inclination
    /// combined with a set inclination-changed flag does the same. The current reading is stored as
    /// the previous one at the end.
    /// </summary>
    void SetLeicaValueToEditView()
    {

        if (controller.leica.IsDistanceChanged())
        {
            LeicaController leicaController = controller.leica;
            Debug.LogError("SetLeicaValueToEditView");
            double distance = 0;
            
            distance = leicaController.GetDistance();

            leicaController.SetDistanceChanged(false);

            _dimensionEditView.inputField.text = Math.Round(distance, 3).ToString();
            this._dimensionEditView.transform.SetAsLastSibling();
            this._dimensionEditView.apexInputField.SetToNumberPadCustom();
            this._dimensionEditView.apexInputField.Select();

            if(leicaController.prevDistance == leicaController.GetDistance())
            {
                this.ApplyCallback(autoExpandDirection, true);

                Utils.CallMethodNextFrame(() => {
                    this.GoToNextSide(autoExpandDirection);
                });

                leicaController.SetInclinationChanged(false);
                leicaController.prevDistance = 0;
                leicaController.prevInclination = 0;
            }

            if (leicaController.prevInclination == leicaController.GetInclination() && 
                leicaController.IsInclinationChanged())
            {
                this.ApplyCallback(autoExpandDirection, true);

                Utils.CallMethodNextFrame(() => {
                    this.GoToNextSide(autoExpandDirection);
                });

                leicaController.SetInclinationChanged(false);
                leicaController.prevDistance = 0;
                leicaController.prevInclination = 0;
            }

            leicaController.prevDistance = leicaController.GetDistance();
            leicaController.prevInclination = leicaController.GetInclination();

            populatedFromDisto = true;
        }
    }

    /// <summary>
    /// After ApplyCallback hides the editor, _dimensionObject still points at the dimension just
    /// edited, so its wall side is the starting point. The step uses expandDirection cast to
    /// WhichEnd. The editor opens on the first active label that measures the resulting side; if no
    /// label matches, nothing opens.
    /// </summary>
    void GoToNextSide(ExpandDirection expandDirection)
    {
       

        WallsideMeasurable wallsideMeasurable = dimensionData.measurable as WallsideMeasurable;
        if (wallsideMeasurable == null)
        {
            return;
        }
        var structure = wallsideMeasurable.structure;
        WallVec wallVec = wallsideMeasurable.wallSide.GetWallVec();
        wallVec = wallVec.NextInRoom((WhichEnd)expandDirection, 0);
        foreach(DimensionObject dimObj in DimensionObject.pool.GetAllActiveItems())
        {
            WallsideMeasurable measurable = dimObj.metaData.measurable as WallsideMeasurable;
            if (measurable != null && measurable.wallSide == wallVec.wallSide)
            {
                this.CreateAndShowEditView(dimObj);
                this.populatedFromDisto = true;
                break;
            }
        }
    }

    /// <summary>
    /// The position follows the label every frame. hasNewDimensionObject is cleared here, after
    /// Update and the device handling have run.
    /// </summary>
    void LateUpdate()
    {
        UpdatePosition();

        hasNewDimensionObject = false;
    }

    /// <summary>
    /// After Clean, Hide returns at once, and the next CreateEditView instantiates a fresh prefab
    /// because _dimensionEditView is null.
    /// </summary>
    public void Clean() {
        if (this._dimensionEditView != null) {
            this._dimensionEditView.transform = null;
        }
        this._dimensionEditView = null;
        this._dimensionObject = null;
    }

    /// <summary>
    /// Registers with InputExtension only while enabled, so key filtering stops when the component
    /// is disabled.
    /// </summary>
    void OnEnable()
    {
        InputExtension.AddKeycodeInterface(this);
    }

    void OnDisable()
    {
        InputExtension.RemoveKeycodeInterface(this);
    }

    /// <summary>
    /// Key codes are allowed when no view exists or its input field is not focused, so other key
    /// handling is held back while the user types a dimension.
    /// </summary>
    public bool IsKeyCodeAllowed()
    {
        return this._dimensionEditView == null || !this._dimensionEditView.inputField.isFocused;
    }
}
