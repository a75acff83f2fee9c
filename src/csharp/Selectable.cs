/*
 * Gives an entity one pluggable set of interaction behaviours (touch testing, highlighting,
 * moving, selecting and accordion info), plus flags for multi-select and auto-deselect and the
 * scene element and screen bounds it belongs to. Each behaviour starts as a do-nothing nested
 * implementation, so callers can invoke it without null checks until something real is assigned.
 * The name property walks from the game object to the move and select behaviours to build a label.
 */
using UnityEngine;
using Walkthrough2D.Sketch;

namespace Walkthrough2D
{
    public class Selectable : BaseComponent
    {
        public ITouchable touch;
        public IHighlight highlight;
        public IMovable move;
        public ISelect select;

        public Vector3 selectWorldPosition { get; private set; }
        public ScreenBoundable screenBoundable { get; private set; }
        /// <summary>
        /// Returns this so the call can be chained onto the selectable returned by
        /// AddOrGetSelectable.
        /// </summary>
        public Selectable SetScreenBoundable(ScreenBoundable screenBoundable)
        {
            this.screenBoundable = screenBoundable;
            return this;
        }

        public bool isMultiSelectable { get; private set; }
        public bool allowAutoDeselect { get; private set; }
        public IAccordionInfo accordionInfo = defaultAccordionInfo;


        public SceneElement sceneElement { get; private set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { _isSelected = value; }
        }

        /// <summary>
        /// Shared do-nothing instances; name compares move and select against defaultMove and
        /// defaultSelect by reference to tell an assigned behaviour from the placeholder.
        /// </summary>
        public static readonly ITouchable defaultTouch = new Untouchable();
        public static readonly IHighlight defaultHighlight = new Unhighlightable();
        private static readonly IMovable defaultMove = new Unmovable();
        private static readonly ISelect defaultSelect = new UnSelectable();
        public static readonly IAccordionInfo defaultAccordionInfo = new NoAccordionInfo();

        /// <summary>
        /// Starts with all five behaviours at their placeholders and with both multi-select and
        /// auto-deselect on.
        /// </summary>
        public Selectable()
        {
            this.touch = defaultTouch;
            this.highlight = defaultHighlight;
            this.move = defaultMove;
            this.select = defaultSelect;
            this.accordionInfo = defaultAccordionInfo;
            this.AllowMultiselect(true);
            this.AllowAutoDeselect(true);
        }

        public void SetElement(SceneElement element)
        {
            this.sceneElement = element;
        }

        public void AllowMultiselect(bool allowMulti)
        {
            this.isMultiSelectable = allowMulti;
        }

        public void AllowAutoDeselect(bool autoDeselect)
        {
            this.allowAutoDeselect = autoDeselect;
        }

        public void SetSelectWorldPosition(Vector3 worldPosition)
        {
            this.selectWorldPosition = worldPosition;
        }

        public string name
        {
            // Falls through in order: the core game object's name, then an assigned move's string
            // form, then an assigned select's (a room label select shows its iRoomLabel instead),
            // then this component's own string form.
            get
            {
                // Check gameobject name
                if (entity != null &&
                    entity.core != null &&
                    entity.core.gameObject != null)
                {
                    return entity.core.gameObject.name;
                }

                // Check move name
                if (move != null && move != defaultMove)
                {
                    // Concatenating with an empty string turns the behaviour into its ToString
                    // text.
                    return "" + move;
                }

                // Check select name
                if (select != null && select != defaultSelect)
                {
                    // Check if roomLabel
                    if (select is SelectRoomLabel)
                    {
                        return "" + ((select as SelectRoomLabel).iRoomLabel);
                    }
                    else
                    {
                        return "" + select;
                    }
                }

                // No names found
                return "" + this;
            }
        }

        /// <summary>
        /// Never reports a touch, and distance stays at its default of zero.
        /// </summary>
        class Untouchable : ITouchable
        {
            // Distance from bounds when tested for touch (smaller value = stricter touch condition)
            public float distance { get; private set; }

            public bool IsTouched(Vector3 pos)
            {
                return false;
            }
        }

        class Unhighlightable : IHighlight
        {
            public bool isHighlighted { get; private set; }
            public void Show() { }
            public void Hide() { }
        }

        /// <summary>
        /// Placeholder mover: center is always the origin and every move callback is empty, while
        /// initialWorldClickPosition and multi still store whatever is set.
        /// </summary>
        class Unmovable : IMovable
        {
            public Vector3 center { get { return Vector3.zero; } }
            public Vector3 initialWorldClickPosition { get; set; }
            public bool multi { get; set; }

            public void OnInitialMove(Vector3 offsetFromCenter, W2DStructure sketcher = null) { }

            public void Move(Vector3 mouseWorldClick, W2DStructure sketcher = null) { }

            public void OnStop(Vector3 mouseWorldClick, W2DStructure sketcher = null) { }
            
        }

        /// <summary>
        /// Placeholder whose isSelected stays false and whose Show and Hide do nothing.
        /// </summary>
        class UnSelectable : ISelect
        {
            public bool isSelected { get; private set; }

            public void Show() { }

            public void Hide() {}
        }

        /// <summary>
        /// Reports no accordion: a null key, the NONE group and a zero position, with open and
        /// close doing nothing.
        /// </summary>
        class NoAccordionInfo : IAccordionInfo
        {
            public string selectAccordionKey
            {
                get { return null; }
            }

            public SelectionGroupType selectAccordionGroup
            {
                get { return SelectionGroupType.NONE; }
            }

            public Vector3 AccordionPositionDelegate()
            {
                return Vector3.zero;
            }

            public void OnAccordionOpen(SelectElementViewHandler viewHandler) { }

            public void OnAccordionClose(SelectElementViewHandler viewHandler) { }
        }
    }

}
