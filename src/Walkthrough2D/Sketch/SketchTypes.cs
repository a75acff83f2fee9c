using UnityEngine;

namespace Walkthrough2D.Sketch
{
    #region INTERFACES
    public interface Directable
    {
        Vector3 direction { get; }
    }

    /// <summary>
    /// Combines the existing selection group with a specific key to open a particular accordion.
    /// </summary>
    public interface IAccordionInfo
    {
        string selectAccordionKey { get; }
        SelectionGroupType selectAccordionGroup { get; }
    }
    #endregion

    #region ENUMERATIONS
    /// <summary>
    /// Values are implicit, 0 to 8 in order, so inserting or reordering members shifts the values
    /// of later ones.
    /// </summary>
    public enum WidgetType
    {
        /// <summary>
        /// Being 0, this is the value of any unassigned WidgetType.
        /// </summary>
        Generic,
        CurveHandle,
        JointHandle,
        WallHeightIndicator,
        ResizeFace,
        Move,
        Rotate,
        Resize,
        Rotation
    }
    #endregion
}
