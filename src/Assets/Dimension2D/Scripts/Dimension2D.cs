/*
 * Shows one on-screen length label for a measured wall side or line. Each label is built from a
 * DimensionMetaData and is taken from, and given back to, a DimensionGroup's pool. Create wires up
 * the child objects and calls Refresh, which places, rotates and styles the label and stores a
 * world position. Every frame, Update projects that world position back to the screen, and
 * LateUpdate hides the label when it would be wider than the span it measures. The lock state
 * decides colours, the padlock, and a struck-through locked length shown beside the real one.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D.Sketch;

namespace Walkthrough2D
{
    public enum DimensionState
    {
        NORMAL,
        LOCKED,
        FAILED_LOCK,
        SELECTED,
        /// <summary>
        /// FREE is an alias with the same value as NORMAL, so comparisons against either name
        /// behave identically.
        /// </summary>
        FREE = NORMAL   // not locked
    }

    public class Dimension2D : MonoBehaviour
    {
        private static float OFFSET_FROM_WALL = 5f;
        private static float LABEL_HEIGHT = 35f;
        public DimensionState state { get; private set; }
        private static float VISIBILTY_SCALE = 0.85f;
        public DimensionMetaData metaData;
        public Vector3 worldPosition;
        private DimensionGroup dimensionGroup;
        private GameObject _dimension;

        public GameObject dimensionButton
        {
            get
            {
                // The child is found by name on first access and cached.
                _dimension = _dimension ?? UIHelper.FindObject<RectTransform>(transform, "Dimension").gameObject;
                return _dimension;
            }
        }


        private GameObject _padlock;

        public GameObject padlockButton
        {
            get
            {
                _padlock = _padlock ?? UIHelper.FindObject<RectTransform>(transform, "Padlock").gameObject;
                // The padlock colour is reapplied on every access, not only the first.
                _padlock.GetComponent<Image>().color = MainSystem.userPrefs.defaultWallLineColour;
                return _padlock;
            }
        }

        private TMPro.TextMeshProUGUI unitText;
        private TMPro.TextMeshProUGUI errorText;

        #region ColorProperties

        private Color _backgroundColor
        {
            get { var image = dimensionButton.GetComponent<Image>();
                  return image.color;
            }
            set {
                var image = dimensionButton.GetComponent<Image>();
                image.color = value;
            }
        }
        private Color _textColor
        {
            get { return unitText.color; }
            set { unitText.color = value; }
        }
        #endregion
        private float width;

        /// <summary>
        /// Creates a dimension label for the specified data within the dimension group.
        /// </summary>
        /// <param name="data">Data.</param>
        /// <param name="dimensionGroup">Dimension group.</param>
        public static Dimension2D Create(DimensionMetaData data, DimensionGroup dimensionGroup)
        {
            Dimension2D instance = null;
            // The container is activated before the object is requested so that the label is not
            // parented under an inactive panel.
            dimensionGroup.container.gameObject.SetActive(true);
            instance = dimensionGroup.RequestObject();
            instance.dimensionGroup = dimensionGroup;
            instance.metaData = data;


            // Pooled instances may already carry a FixedButton, so one is added only when it is
            // absent.
            if (instance.dimensionButton.GetComponent<FixedButton>() == null)
            {
                instance.dimensionButton.AddComponent<FixedButton>();
            }

            if (instance.padlockButton.GetComponent<FixedButton>() == null)
            {
                instance.padlockButton.AddComponent<FixedButton>();
            }

            // Passing false keeps the label's local position, rotation and scale, rather than
            // preserving its world placement under the new parent.
            instance.transform.SetParent(dimensionGroup.container, false);
            instance.unitText = instance.GetTextComponent("TMPro");
            instance.errorText = instance.GetTextComponent("TMPro_Error");

            RectTransform buttonParentTransform = instance.dimensionButton.transform.parent.GetComponent<RectTransform>();
            // The width of the button's parent rect is used later by UpdateVisibility as the
            // label's footprint.
            instance.width = buttonParentTransform.rect.width;

            instance.unitText.gameObject.SetActive(true);
            instance.errorText.gameObject.SetActive(false);

            instance.Refresh();

            return instance;
        }

        private void Refresh()
        {
            transform.localScale = Vector3.one;
            // metaData.position is treated as a screen point here, and it is converted to
            // worldPosition at the end so Update can follow the camera.
            transform.position = metaData.position;
            unitText.text = metaData.length.ShowAsUnit();
            SetRotation(metaData.angle);
            // OffSetPosition reads the current state, which here is still the previous one,
            // because UpdateDimensionState runs afterwards; the next Update reapplies the offset
            // with the new state.
            OffSetPosition();
            UpdateDimensionState();
            worldPosition = metaData.camera.ScreenToWorldPoint(metaData.position);
        }

        public void AddOffsetToWallDimensionPosition(Vector3 position, Storey storey)
        {
            // The offset applies only to labels whose wall belongs to the given storey.
            if ((metaData.measurable as WallsideMeasurable).wall.storey == storey)
                worldPosition += position;
        }

        public Dimension2D Refresh(DimensionMetaData data)
        {
            metaData = data;
            Refresh();
            return this;
        }

        public void DestroySelf()
        {
            dimensionGroup.DestroyObject(this);
        }

        public TMPro.TextMeshProUGUI GetTextComponent(string textComponentName)
        {
            // Inactive children are searched too. Because the match is a substring test, the name
            // "TMPro" also matches "TMPro_Error", so the first match in hierarchy order decides
            // which text is returned.
            return gameObject.GetComponentsInChildren<Transform>(true)
                .ToList()
                .Find(x => x.name.Contains(textComponentName))
                .GetComponentInChildren<TMPro.TextMeshProUGUI>();
        }

        public void OffSetPosition()
        {
            Vector3 worldPos = transform.localPosition;
            // With the constants, the inset is 35/2 - 5 = 12.5, or 17.5 in FAILED_LOCK, where the
            // taller two-line label needs more room.
            float insetPosition = LABEL_HEIGHT / 2;
            insetPosition -= OFFSET_FROM_WALL;
            if (state == DimensionState.FAILED_LOCK)
                insetPosition += OFFSET_FROM_WALL;

            Vector3 p = metaData.direction;
            p.Normalize();
            // This turns the direction into its perpendicular in the x–z plane; for example,
            // (1,0,0) becomes (0,0,-1).
            p = new Vector3(p.z, 0, -p.x);
            // The perpendicular's z feeds the screen y. For direction (1,0,0), x is unchanged and
            // y moves by 12.5 × -1 = -12.5. The offset is applied from the position just set, so
            // it does not build up across frames.
            transform.localPosition = new Vector3(p.x != 0 ? worldPos.x + insetPosition * p.x : worldPos.x, p.z != 0 ? worldPos.y + insetPosition * p.z : worldPos.y, 0);
        }

        public void SetRotation(float angle)
        {
            Quaternion q = gameObject.transform.rotation;
            gameObject.transform.rotation = Quaternion.Euler(q.x, q.y, angle);
        }

        public void UpdateDimensionState()
        {
            // The state from the metadata is applied first. A locked wall side that is not a rise
            // or run then overrides it with LOCKED or FAILED_LOCK, depending on whether the
            // current length matches the locked one.
            SetDimensionState(metaData.state);
            var wallside = metaData.measurable as WallsideMeasurable;
            if(wallside == null) return; 

            var capturedWallside = wallside.wallSide;
            if(capturedWallside.IsLocked() && !wallside.isRiseOrRun)
            {
                if(capturedWallside.MatchesLockedLength())
                    SetDimensionState(DimensionState.LOCKED);
                else
                    SetDimensionState(DimensionState.FAILED_LOCK);
            }
        }

        public void UnlockSideLength()
        {
            var wallside = metaData.measurable as WallsideMeasurable;
            if(wallside == null) return;
            
            var capturedWallside = wallside.wallSide;
            // The undo action is opened before the length is unlocked so that the change can be
            // undone, and the structure is marked as having dirty dimensions.
            UndoAction.Open(UndoType.UnlockWall);
            capturedWallside.UnlockLength();
            wallside.structure.isDimensionsDirty = true;
        }

        public void SetDimensionState(DimensionState state)
        {
            this.state = state;
            if(unitText == null && errorText == null) return;
            // The error text and strikethrough are reset first, so leftovers from a previous
            // FAILED_LOCK never carry into another state.
            errorText.gameObject.SetActive(false);
            unitText.fontStyle = TMPro.FontStyles.Normal;
            

            if (state == DimensionState.LOCKED)
            {
                var bgColor = _backgroundColor;
                bgColor.a = 0;
                _backgroundColor = bgColor;
                _textColor = MainSystem.userPrefs.defaultWallLineColour;
                SetPadlockVisibility(true);
            }
            else if (state == DimensionState.FAILED_LOCK)
            {
                _backgroundColor = new Color(128, 0, 0, 0);
                _textColor = UITheme.error_color.color;

                var wallside = metaData.measurable as WallsideMeasurable;
                if(wallside != null)
                {

                    var capturedWallVec = wallside.wallSide.GetWallVec();
                    _textColor = MainSystem.userPrefs.defaultWallLineColour;
                    // In a failed lock, the main text shows the locked length struck through,
                    // while the error text shows the measured length in the error colour. This
                    // branch leaves the padlock visibility unchanged.
                    unitText.text = capturedWallVec.GetLockedLength().ShowAsDecimal();
                    unitText.fontStyle = TMPro.FontStyles.Strikethrough;
                    errorText.gameObject.SetActive(true);
                    errorText.text = metaData.length.ShowAsUnit();
                    errorText.color = UITheme.error_color.color;
                }

            }else if(state == DimensionState.NORMAL){
                var bgColor = _backgroundColor;
                bgColor.a = 0;
                _backgroundColor = bgColor;
                var textColor = MainSystem.userPrefs.defaultWallLineColour;
                // Unlocked labels are drawn at 40% opacity of the wall line colour.
                textColor.a = 0.4f;
                _textColor = textColor;
                SetPadlockVisibility(false);
            }else if(state == DimensionState.SELECTED)
            {
                var bgColor = UIThemeBindExtension.Get_SELECTION_BackgroundNormal();
                _backgroundColor = bgColor;
                _textColor = Color.white;
                SetPadlockVisibility(false);
            }
        }

        /// <summary>
        /// Updates the visibility of the control
        /// </summary>
        private void UpdateVisibility()
        {
            bool canShow = true;
            var wallsideMeasurable = metaData.measurable as WallsideMeasurable;
            if (metaData.measurable != null)
            {
                if(wallsideMeasurable != null)
                {
                    // The wall span is converted to on-screen pixels. With a width of 100, a scale
                    // factor of 1 and a multiplier of 0.85, the label needs 85 px, so a span of 2
                    // units at 40 px per unit (80 px) hides it.
                    float widthInPixels = wallsideMeasurable.wallSide.spanLength * ScalarConversion.WorldToPixel(metaData.camera);
                    if (width * UIHelper.canvasScaleFactor * VISIBILTY_SCALE > widthInPixels)
                    {
                        canShow = false;
                    }
                }
                else
                {
                    var lineMeasurable = metaData.measurable as LineWidgetMeasurable;
                    if(lineMeasurable != null)
                    {
                        if(width * UIHelper.canvasScaleFactor * VISIBILTY_SCALE >  lineMeasurable.lineWidget.GetLengthInScreenSpace(metaData.camera))
                        {
                            canShow = false;
                        }
                    }
                }
            }
            // Measurables that are neither wall sides nor line widgets, and a null measurable, are
            // always shown.
            Show(canShow);
        }

        public void Show(bool show)
        {
            if(unitText == null) return;
            unitText.gameObject.SetActive(show);
            // The padlock follows visibility only when locked, and the error text only when the
            // lock has failed, so hiding and showing again keeps each state's extras correct.
            if (state == DimensionState.LOCKED)
            {
                SetPadlockVisibility(show);
            }
            dimensionButton.GetComponent<Image>().enabled = show;
            // Disabling the image and button as well keeps a hidden label from being clicked.
            dimensionButton.GetComponent<APEXButton>().enabled = show;

            if (errorText != null && state == DimensionState.FAILED_LOCK)
            {
                errorText.gameObject.SetActive(show);
            }
        }
        void Update()
        {
            // The stored world point is projected again each frame, so the label tracks camera
            // movement; the offset is then applied on top.
            transform.position = metaData.camera.WorldToScreenPoint(worldPosition);
            OffSetPosition();
        }

        void LateUpdate()
        {
            // Visibility runs in LateUpdate, after camera and position updates this frame, so the
            // pixel comparison uses current values.
            UpdateVisibility();
        }

        public void SetPadlockVisibility(bool show)
        {
            var padlock = padlockButton;
            padlock.SetActive(show);
        }
    }
}
