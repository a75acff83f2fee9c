/*
 * Snapshots an opening's wall and four side positions so that a later snapshot can be compared
 * with an earlier one. GetTransformState sorts the change into resize, move or none, testing
 * resize first, and GetSideDiffs gives per-side deltas. Width, height and centres are all derived
 * from the stored sides. Comparisons allow a tolerance of 0.001, and any snapshot without a wall
 * yields no change.
 */
using UnityEngine;

/// <summary>
/// Just formed for the opening since traditional transform cannot be used for that.
/// </summary>
public sealed class OpeningTransform
{
    /// <summary>
    /// Indexed by the integer value of Opening.SIDES, so those values must fall within 0 to 3.
    /// </summary>
    float[] sides = new float[4];
    Wall wall;

    public float horizontalCenter
    {
        get
        {
            // E.g. start 2 and end 3 gives a centre of 2.5.
            return start + width / 2f;
        }
    }
    float width
    {
        get
        {
            return end - start;
        }
    }

    public float start
    {
        get
        {
           return GetSide(Opening.SIDES.START);
        }
    }
    public float end
    {
        get
        {
            return GetSide(Opening.SIDES.END);
        }
    }
    public float verticalCenter
    {
        get
        {
            return bottom + height / 2f;
        }
    }
    float height
    {
        get
        {
            return top - bottom;
        }
    }

    public float top
    {
        get
        {
            return GetSide(Opening.SIDES.TOP);
        }
    }
    public float bottom
    {
        get
        {
            return GetSide(Opening.SIDES.BOTTOM);
        }
    }

    float GetSide(Opening.SIDES sideIndex)
    {
        return sides[(int)sideIndex];
    }
    void SetSide(Opening.SIDES sideIndex,float value)
    {
        sides[(int)sideIndex] = value;
    }

    public OpeningTransform(Opening opening)
    {
        UpdateData(opening);
    }
    /// <summary>
    /// Overwrites this snapshot in place, so a snapshot kept as the previous state must be a
    /// separate instance.
    /// </summary>
    public void UpdateData(Opening opening)
    {
        wall = opening.wall;
        SetSide(Opening.SIDES.TOP, opening.top);
        SetSide(Opening.SIDES.END, opening.endDist);
        SetSide(Opening.SIDES.BOTTOM, opening.bottom);
        SetSide(Opening.SIDES.START, opening.startDist);
    }

    bool IsInvalidComparison(OpeningTransform a, OpeningTransform b)
    {
        return a.HasMissingWall() || b.HasMissingWall();
    }
    /// <summary>
    /// If the wall is null.
    /// </summary>
    bool HasMissingWall()
    {
        return wall == null;
    }
    private bool HasResize(OpeningTransform previous)
    {
        if(IsInvalidComparison(previous,this))
        {
            return false;
        }

        // A change of wall never counts as a resize; HasMove reports it as a move instead.
        if (previous.wall != wall)
        {
            return false;
        }
        // Only size counts here, so a same-size shift along the wall falls through to HasMove.
        if (!Utils.AlmostEqual(previous.width, width,.001f))
        {
            return true;
        }
        if (!Utils.AlmostEqual(previous.height, height, .001f))
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Has the opening moved from it's current data.
    /// </summary>
    bool HasMove(OpeningTransform previous)
    {
        if (IsInvalidComparison(previous, this))
        {
            return false;
        }

        if (previous.wall != wall)
        {
            return true;
        }

        // A resize that also shifts the centre is reported only as a resize.
        if (HasResize(previous))
        {
            return false;
        }
        // E.g. start 2→2.5 and end 3→3.5 keeps width 1 but moves the horizontal centre from 2.5 to
        // 3.
        if (!Utils.AlmostEqual(previous.verticalCenter, verticalCenter, .001f) ||
            !Utils.AlmostEqual(previous.horizontalCenter, horizontalCenter, .001f))
        {
            return true;
        }
        return false;
    }

    public RESULT GetTransformState(OpeningTransform previous)
    {  
        // This is checked before HasMove, which repeats the test itself to exclude resizes.
        if (HasResize(previous))
        {
            return RESULT.RESIZE;
        }

        if(HasMove(previous))
        {
            return RESULT.MOVED;
        }

        return RESULT.NO_CHANGE;
    }

    #region Sub Classes

    public struct SideChanges
    {
        public float top;
        public float bottom;
        public float start;
        public float end;
    }
    /// <summary>
    /// Each value is current minus previous, with no wall check; e.g. end 3→3.5 gives end 0.5.
    /// </summary>
    public SideChanges GetSideDiffs(OpeningTransform previous)
    {
        return new SideChanges
        {
            top = top - previous.top,
            bottom=bottom-previous.bottom,
            start=start-previous.start,
            end=end-previous.end
        };
    }

    public enum RESULT
    {
        /// <summary>
        /// No change.
        /// </summary>
        NO_CHANGE,
        /// <summary>
        /// The opening has moved - mutually exclusive to <see cref="RESIZE"/> can't be both.
        /// </summary>
        MOVED,
        /// <summary>
        /// The opening has resized - mutually exclusive to <see cref="MOVED"/> can't be both.
        /// </summary>
        RESIZE
    }
    #endregion
}
