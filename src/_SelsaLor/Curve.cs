using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Wraps a curve whose endpoints and chord direction always come from the ICurveUser. This class
/// holds only the shape: either a radius, centre and winding, or a single arc height, chosen by
/// method. Cornered curves also cache a polyline of arc tangents, built by UpdateCurve.
/// </summary>
public class Curve 
{
    // ==========
    // Core Data
    // ==========

    public ICurveUser user;

    CurveModifier _modifier;

    DefineCurveUsing _method;

    Vector3 _arcCentre;

    float _radius;

    bool _arcClockwise;

    float _arcHeight;

    // ==================
    // Modified curve data
    // ==================

    private int _givenNumCorners = -1;

    // Cached endpoints.
    Vector3 _cachedStartPt;

    Vector3 _cachedEndPt;


    // Set to true whenever the user has (potentially) modified curve. Will cause a refresh.
    bool needsUpdate;

    // Disallow recursive re-entrancy.
    bool updateBusy;

    Vector3[] _corners;

    float[] _cornerRatios;

    Vector3[] _directions;

    // =========
    // Accessors
    // ==========

    public CurveModifier modifier { get { return _modifier; } }


    public Vector3 startPt { get { return user.GetCurveStart(); } }

    public Vector3 endPt { get { return user.GetCurveEnd(); } }


    /// <summary>
    /// The direction of the chord.
    /// </summary>
    /// <value>The chord direction.</value>
    public Vector3 dir { get { return user.GetChordDirection(); } }

    public string name
    {
        get
        {
            // The name is fetched from the user at most once per frame. nameFrame starts at -1, so
            // the first read always fetches.
            if (nameFrame != Time.frameCount)
            {
                nameFrame = Time.frameCount;
                _name = user.GetCurveName();
            }
            return _name;
        }
    }

    int nameFrame = -1;
    string _name = "";

    public DefineCurveUsing method
    {
        get
        {
            return _method;
        }
        set
        {
            if (_method != value)
            {
                // Each property is read before the switch so that the values derived under the old
                // method are written into their backing fields. The new method then starts from
                // the same shape. Without these reads, fields the old method never maintained
                // would keep stale values.
                _ = radius;
                _ = arcCentre;
                _ = arcClockwise;
                _ = arcHeight;

                _method = value;
            }
        }
    }

    public Vector3 midpoint
    {
        get
        {
            return (startPt + endPt) / 2;
        }
    }

    public float radius
    {
        get
        {
            // In ArcHeight mode the radius is recomputed from the height and the current chord on
            // every read and written back, so it follows endpoint moves. -1 marks a straight
            // curve, matching the Radius-mode rule that only a positive radius is curved.
            if (method == DefineCurveUsing.ArcHeight)
            {
                if (IsCurved())
                {
                    _radius = Utils.ArcHeightToRadius(_arcHeight, ChordLength());
                }
                else
                {
                    _radius = -1;
                }
            }
            return _radius;
        }
        set
        {
            // Setting method first runs the sync in its setter, so the comparison below is against
            // the current derived radius.
            method = DefineCurveUsing.Radius;
            if (_radius != value)
            {
                _radius = value;
                needsUpdate = true;
            }
        }
    }


    public Vector3 arcCentre
    {
        get
        {
            if (method == DefineCurveUsing.ArcHeight)
            {
                Utils.ArcHeightToCentreAndRadius(_arcHeight, startPt, endPt, out _arcCentre, out float _, out bool _);
            }
            return _arcCentre;
        }
        set
        {
            method = DefineCurveUsing.Radius;
            if (_arcCentre != value)
            {
                _arcCentre = value;
                needsUpdate = true;
            }
        }
    }

    public bool arcClockwise
    {
        get
        {
            if (method == DefineCurveUsing.ArcHeight)
            {
                _arcClockwise = Utils.IsArcHeightClockwise(_arcHeight);
            }
            return _arcClockwise;
        }
        set
        {
            method = DefineCurveUsing.Radius;
            if (_arcClockwise != value)
            {
                _arcClockwise = value;
                needsUpdate = true;
            }
        }
    }

    public float arcHeight
    {
        get
        {
            if (method == DefineCurveUsing.Radius)
            {
                if (IsCurved())
                {
                    _arcHeight = Utils.ChordToArcHeight(ChordLength(), _radius, IsGreater180Degrees());
                    if (!_arcClockwise)
                    {
                        _arcHeight = -_arcHeight;
                    }
                }
                else
                {
                    _arcHeight = 0;
                }
            }
            return _arcHeight;
        }
        set
        {
            method = DefineCurveUsing.ArcHeight;
            if (_arcHeight != value)
            {
                _arcHeight = value;
                needsUpdate = true;
            }
        }
    }

    // A full refresh.
    void UpdateCurve()
    {
        // Nested calls happen during the rebuild itself. GetPtAtRatio and GetNormal both call
        // UpdateCurve, and the corner loop below calls them, so those inner calls return here at
        // once. updateBusy is left alone on this path because the outer call still owns it.
        if (updateBusy)
        {
            // Disallow re-entrancy.
            return;
        }
        updateBusy = true;

        try
        {

            var startPt = this.startPt;
            var endPt = this.endPt;

            // Try to exit without doing anything.
            bool wantModifications = IsCurved() && _modifier == CurveModifier.Cornered;
            // A mismatch between the cached corner arrays and the current curved/cornered state
            // forces a rebuild, even when needsUpdate is clear and the endpoints have not moved.
            bool hasModifications = _corners != null;
            if (!needsUpdate
            && startPt == _cachedStartPt
            && endPt == _cachedEndPt
            && wantModifications == hasModifications)
            {
                updateBusy = false;
                return;
            }

            // This flag is cleared before the rebuild. If the rebuild throws, the error is only
            // logged and is not retried until an endpoint moves or a setter marks the curve again,
            // and the arrays may be left partly filled.
            needsUpdate = false;
            _cachedStartPt = startPt;
            _cachedEndPt = endPt;


            if (!IsCurved() || _modifier != CurveModifier.Cornered)
            {
                // Disable all cornered curvier data.
                _corners = null;
                _cornerRatios = null;
                _directions = null;
            }
            else
            {
                // modified is false here and in the loop because the cornered arrays are being
                // rebuilt. The corners must be built from the tangents of the true arc.
                Vector3 startDir = GetDirection(_cachedStartPt, false);
                Vector3 endDir = GetDirection(_cachedEndPt, false);
                int numCorners = ComputeNumCorners();

                // Corner i is where the arc tangents at ratios i/n and (i+1)/n meet. With n = 2
                // the tangents are taken at 0, 0.5 and 1, giving one corner between the first pair
                // and one between the second.
                _corners = new Vector3[numCorners];
                _cornerRatios = new float[numCorners];

                // _directions[i] is the direction of segment i, which is the tangent at ratio i/n.
                // The extra entry holds the tangent at the end point and is used by the last
                // segment, which runs from the last corner to endPt.
                _directions = new Vector3[numCorners + 1];

                Vector3 nextStart = startPt;
                Vector3 nextEnd;

                Vector3 nextDir = startDir;
                Vector3 nextDirEnd;
                for (int i = 0; i < numCorners; i++)
                {
                    // Compute an intersection with between the next corner and the next one down the line, remembering 
                    // the corner at the end.

                    float nextRatio = (float)(i + 1) / (float)numCorners;
                    // The last tangent uses the real end point and end direction rather than a
                    // sample at ratio 1, so the polyline finishes exactly at endPt.
                    if (i == numCorners - 1)
                    {
                        nextEnd = endPt;
                        nextDirEnd = endDir;
                    }
                    else
                    {
                        nextEnd = GetPtAtRatio(nextRatio, 0f, false);
                        nextDirEnd = GetDirection(nextEnd, false);
                    }

                    // Parallel or diverging tangents have no intersection. In that case the corner
                    // falls back to the chord point at the same ratio.
                    if (!Utils.IsectRaysXZ(out _corners[i], nextStart, nextDir, nextEnd, nextDirEnd))
                    {
                        // Fall back.
                        _corners[i] = Vector3.Lerp(startPt, endPt, nextRatio);
                    }

                    // corners is the array being filled, so entry i is already set at this point.
                    // Its arc ratio is what GetCorneredSegmentIndex compares against.
                    _cornerRatios[i] = ArcRatio(corners[i]);
                    _directions[i] = nextDir;

                    // Prepare for next iteration
                    nextStart = nextEnd;
                    nextDir = nextDirEnd;
                }


                // Save the final direction.
                _directions[numCorners] = nextDir;

            }

        }
        catch (System.Exception e)
        {
            Utils.LogError("UpdateCurve: " + e);
        }

        // This reset sits outside the try, so a thrown rebuild does not lock the curve against
        // later updates.
        updateBusy = false;
    }


    private int ComputeNumCorners()
    {
        // An explicit count of 1 or more always wins. SetCornered's default of -1, or 0, means the
        // count comes from the arc angle: 90° gives 1, 180° gives 2 and 270° gives 3.
        if (_givenNumCorners >= 1)
        {
            return _givenNumCorners;
        }
        else
        {
            // Use 1 for < 115, 2 for < 210, 3 otherwise.
            float angleDeg = Mathf.Abs(Utils.RadToDeg(ArcAngle()));
            if (angleDeg < 115)
            {
                return 1;
            }
            else if (angleDeg < 210)
            {
                return 2;
            }
            else
            {
                return 3;
            }
        }
    }

    private Vector3 GetCornerPt(int index)
    {
        // Valid indices run from -1 to numCorners. -1 is the start point and numCorners is the end
        // point, so segment s runs from GetCornerPt(s - 1) to GetCornerPt(s).
        if (index == -1)
        {
            return startPt;
        }
        else if (index == numCorners)
        {
            return endPt;
        }
        else
        {
            return _corners[index];
        }
    }

    /// <summary>
    /// Determines which segment of a cornered curve <paramref name="ratio"/> belongs to, or lies in.
    /// </summary>
    ///
    /// <param name="ratio">The ratio that we are determining the segment membership for.</param>
    ///
    /// <param name="roundDown">
    /// When <paramref name="ratio"/> falls precisely upon a segment boundary, in ambiguous cases this chooses between
    /// assigning the ratio to the segment that precedes the ratio (when <c>true</c>) vs. the segment that follows
    /// (when <c>false</c>).
    /// </param>
    ///
    /// <returns>
    /// The segment that contains <paramref name="ratio"/>, starting from 0. A value of <see cref="numCorners"/>
    /// indicates that the ratio follows that last corner.
    /// </returns>
    public int GetCorneredSegmentIndex(float ratio, bool roundDown = true)
    {
        // When the curve is not cornered, numCorners is 0, so every ratio maps to segment 0
        // without _cornerRatios being read.
        int numCorners = this.numCorners;
        for (int i = 0; i < numCorners; i++)
        {
            // A ratio within 0.001 of a corner counts as lying on it, and roundDown picks the
            // side. With cornerRatios [0.25, 0.75], ratio 0.2505 gives 0 when rounding down and 1
            // when rounding up, 0.5 gives 1, and 0.9 falls past every corner and returns 2.
            if (ratio <= _cornerRatios[i] + 0.001f)
            {
                if (ratio < _cornerRatios[i] - 0.001f)
                {
                    return i;
                }
                else if (roundDown)
                {
                    return i;
                }
                else 
                {
                    return i + 1;
                }
            }
        }
        return numCorners;
    }


    public Vector3[] corners
    {
        get
        {
            return _corners;
        }
    }

    public float[] cornerRatios
    {
        get
        {
            return _cornerRatios;
        }
    }

    public Vector3[] directions
    {
        get
        {
            return _directions;
        }
    }

    public int numCorners
    {
        get
        {
            // _corners is null unless the curve is both curved and cornered, so this is 0 in every
            // other case.
            if (_corners != null)
            {
                return _corners.Length;
            }
            else
            {
                return 0;
            }
        }
    }


    // =========
    // Ctor
    // ==========

    public Curve(ICurveUser _user, DefineCurveUsing initialMethod = DefineCurveUsing.Radius)
    {
        user = _user;

        _modifier = CurveModifier.None;

        _method = initialMethod;

        _arcCentre = Vector3.zero;
        // -1 keeps the curve straight until a radius is set. needsUpdate is true, so the first
        // query builds the cached data.
        _radius = -1;
        _arcClockwise = true;
        _arcHeight = 0;

        _cachedStartPt = Vector3.zero;
        _cachedEndPt = Vector3.zero;
        needsUpdate = true;
        updateBusy = false;
    }



    public static void SketchLog(string message)
    {
        Wall.SketchLog(message);
    }




    /// <summary>
    /// This copies only the shape definition; the modifier and corner count stay as they are.
    /// </summary>
    public void Set(Curve curve2, bool reverseDirection = false)
    {
        _method = curve2._method;
        _arcCentre = curve2._arcCentre;
        _radius = curve2._radius;
        _arcHeight = curve2._arcHeight;
        _arcClockwise = curve2._arcClockwise;
        needsUpdate = true;

        // Traversing in reverse puts the bulge on the other side of the chord direction, so both
        // the height sign and the winding flip.
        if (reverseDirection)
        {
            _arcHeight = -_arcHeight;
            _arcClockwise = !_arcClockwise;
        }
    }


    /// <summary>
    /// Gets the start or end point, depending on <paramref name="whichEnd"/>.
    /// </summary>
    /// <returns>The endpoint.</returns>
    /// <param name="whichEnd">Which end to return.</param>
    public Vector3 GetEndpoint(WhichEnd whichEnd)
    {
        return whichEnd == WhichEnd.Start ? startPt : endPt;
    }

    public void SetUnmodified()
    {
        if (modifier != CurveModifier.None)
        {
            _modifier = CurveModifier.None;
            needsUpdate = true;
        }
    }

    /// <param name="numberOfCorners">
    /// When specified we always use this number of corners. Otherwise, we compute the corners based on the arc's angle.
    /// </param>
    public void SetCornered(int numberOfCorners = -1)
    {
        // A new explicit count on an already cornered curve still marks it for rebuild.
        if (_modifier != CurveModifier.Cornered || _givenNumCorners != numberOfCorners)
        {
            _modifier = CurveModifier.Cornered;
            _givenNumCorners = numberOfCorners;
            needsUpdate = true;
        }
    }

    /// <summary>
    /// Distance of the projection of <paramref name="pt"/> along the chord, from the start point.
    /// </summary>
    public float ChordDist(Vector3 pt)
    {
        return Vector3.Dot(pt - startPt, dir);
    }

    /// <summary>
    /// Length of the chord from the start point to the end point.
    /// </summary>
    public float ChordLength()
    {
        return ChordDist(endPt);
    }

    /// <summary>
    /// Returns true if curved, false if straight.
    /// </summary>
    public bool IsCurved()
    {
        if (method == DefineCurveUsing.ArcHeight)
        {
            return !Utils.AlmostZero(_arcHeight);
        }
        else
        {
            return _radius > 0.0f;
        }
    }

    /// <summary>
    /// Returns true if the curve is convex, false if it is concave.
    /// </summary>
    public bool IsCurvedConvex()
    {
        // This bit of logic works when the camera is looking down the -Y axis, but screws up if you look 
        // down the X axis --- need the geometry to be 2D really.
        // We do it in 3D because "clockwise" is ambiguous if you don't set the axis to be looked down. 
        // More robust to ask geometry, "is arcCentre on the side I look up at, or the opposite side?"
        return !arcClockwise;
    }

    /// <summary>
    /// Returns true iff the curvature is greater than 180 degrees. Arc-height lets us compute this directly 
    /// without costs.
    /// </summary>
    public bool IsGreater180Degrees()
    {
        if (method == DefineCurveUsing.ArcHeight)
        {
            // A chord of 10 with arc height 5 is exactly a semicircle and gives false; a height of
            // 6 gives true.
            return (Mathf.Abs(arcHeight) > ChordLength() / 2);
        }
        else
        {
            // Optimization instead of calling this ArcAngle: if (centre as seen from mid-pt.normal) 
            //   aligns with whether curve is cockwise in this.normal, we are greater than 180 degrees.
            return ((method == DefineCurveUsing.Radius) 
                 && (Vector3.Dot(midpoint - arcCentre, GetNormalUncurved3D()) > 0) == arcClockwise);
        }
    }


    /// <summary>
    /// Converts a distance along the arc to angle around the arc, in radians.
    /// </summary>
    /// <returns>The angle.</returns>
    /// <param name="dist">Dist.</param>
    public float ArcAngle(float dist)
    {
        // With radius 4, a distance of 2 gives 0.5 rad; a counter-clockwise arc returns -0.5.
        float angle = dist / radius;

        // We use signed angles so direction and boundary lines work.
        if (!arcClockwise)
        {
            angle = -angle;
        }

        return angle;
    }

    public static float ArcAngle(Vector3 pt, Vector3 startPt, Vector3 endPt, Vector3 arcCentre, float radius, bool arcClockwise)
    {
        if (radius <= 0)
        {
            return 0;
        }

        var arcFrom = startPt - arcCentre;
        var arcToThisPt = pt - arcCentre;
        float anStart = Utils.Angle(Utils.To2D(arcFrom), Utils.To2D(arcToThisPt), arcClockwise);

        arcToThisPt = endPt - arcCentre;
        float anEnd = Utils.Angle(new Vector2(arcFrom.x, arcFrom.z), new Vector2(arcToThisPt.x, arcToThisPt.z), arcClockwise);

        // We usually get back up to 2 * PI for just over PI, so adjust. Constant is a little under PI, so we
        // don't adjust legitimate values under it.
        if (anStart > anEnd + (360.0f - anEnd) / 2)
        {
            // The angles here are in degrees. A point more than halfway round the part of the
            // circle the arc does not cover is counted as lying before the start. With the end at
            // 90° the cut is at 225°: a point at 300° becomes -60°, while one at 200° stays at
            // 200°.
            anStart -= 360.0f;
        }

        return Utils.DegToRad(anStart);
    }

    /// <summary>
    /// Returns the angle from the start of this arc about its centre to the closest perpendicular line from 
    /// that centre to a point along this arc.
    /// </summary>
    /// <returns> RADIANS </returns>
    public float ArcAngle(Vector3 pt)
    {
        return ArcAngle(pt, startPt, endPt, arcCentre, radius, arcClockwise);
    }

    // Returns same as ArcAngle(pt) after prep with batch.
    public float ArcAngle(BatchGetPtData batch, Vector3 pt)
    {
        if (!IsCurved())
        {
            return 0;
        }

        var arcToThisPt = pt - arcCentre;
        float theta = Mathf.Atan2(arcToThisPt.z, arcToThisPt.x);

        // This result is all around in the range -2PI..2PI, may have crossed over the arc's wrap around. So 
        // we need to bring it into range of the arc. We normalize into the range of
        //
        //   StartAngle < AngleToMid < StartAngle + 2 PI,
        //
        // and normalize Angle to any distance from the start angle < PI. This way the Angle is guaranteed to be 
        // < PI/2 from AngleToMid, so the pt is guaranteed to be within those bounds. Could there be a quicker way 
        // to do this? Doesn't help if we do the computation with signed angles.
        theta = Utils.BringAngleWithinRange(theta, (batch.startAngle + batch.endAngle) / 2, Mathf.PI);

        // Arc measures it's angle from the start angle, the angle along the curve at what we just discovered is 
        // the closest match for the perpendicular point we are looking for.
        theta -= batch.startAngle;

        if (arcClockwise)
        {
            // Also known as, "how far around is it from the start point of the arc"? Again, we use signed angles.
            theta = -theta;
        }

        return theta;
    }


    /// <summary>
    /// Optimization for computing ArcAngle() many times in a row.
    /// </summary>
    public float ArcAngle(BatchGetPtData batch=null)
    {
        return (batch != null) ? ArcAngle(batch, endPt) : ArcAngle(endPt);
    }

    /// <summary>
    /// Returns the distance along the arc from its start to the point <paramref name="pt"/>. (Used to require
    /// that pt lies along the chord of the curve in project mode.
    /// </summary>
    public static float ArcDist(Vector3 pt, Vector3 startPt, Vector3 endPt, Vector3 dir, Vector3 arcCentre, float radius, bool arcClockwise)
    {
        if (radius <= 0)
        {
            return Vector3.Dot(pt - startPt, dir);
        }
        else
        {
            return radius * ArcAngle(pt, startPt, endPt, arcCentre, radius, arcClockwise);
        }
    }


    /// <summary>
    /// Returns the distance along the arc in world coordinates to the projected pt.
    /// </summary>
    public float ArcDist(Vector3 pt)
    {
        if (!IsCurved())
        {
            return ChordDist(pt);
        }

        return radius * (ArcAngle(pt));
    }

    /// <summary>
    /// Returns the distance along the arc in world coordinates to the projected pt.
    /// </summary>
    public float ArcDist(BatchGetPtData batch, Vector3 pt)
    {
        if (!IsCurved())
        {
            return Vector3.Dot(pt - batch.startPt, dir);
        }

        return radius * (ArcAngle(batch, pt));
    }

    /// <summary>
    /// Returns the length of the arc, accounting for whether curved or straight.
    /// </summary>
    public float ArcLength(BatchGetPtData batch = null)
    {
        return (batch != null) ? ArcDist(batch, endPt) : ArcDist(endPt);
    }



    /// <summary>
    /// The ratio from start to end of the chord along a straight line, expressed as a real number where 0 
    /// is the start and 1 is the end.
    /// This can overrun if we project a point off the end of the chord, in which case we return a value 
    /// less than 0 or greater than 1.
    /// This is a non-changing property of the straight curve, depending only on its start and end points. 
    /// It represents the line that the curve would lie along if it were straightened out.
    /// </summary>
    /// <param name="pt">Point.</param>
    public float ChordRatio(Vector3 pt)
    {
        return Utils.Ratio(pt, startPt, endPt);
    }

    /// <summary>
    /// As chordRatio, but accounting for the length of the arc. This is the actual arc of this curve, 
    /// compared to the arc we would see were it straightened out. Makes linear interpolation along 
    /// an arc alwoed. I call this the "outline ratio". It lets us treat possibly curved curves like 
    /// straight lines such that we can do y=mx+b, only instead of x and y, we have distanceAlong and 
    /// distanceOff along the curve's secret straight parametric line.
    /// </summary>
    /// <param name="pt">Point.</param>
    public float ArcRatio(Vector3 pt)
    {
        if (!IsCurved())
        {
            return this.ChordRatio(pt);
        }

        // This is the point's angle as a fraction of the full signed sweep to the end point.
        return Utils.Ratio(this.ArcAngle(pt), 0, this.ArcAngle());
    }

    // Optimized version of above that allows reuse of static computed values for this curve.
    public float ArcRatio(BatchGetPtData batch, Vector3 pt)
    {
        if (!IsCurved())
        {
            return Utils.Ratio(pt, batch.startPt, batch.endPt);
        }

        float arcAngle = this.ArcAngle(batch, pt);

        if (arcClockwise)
        {
            arcAngle = -arcAngle;
        }

        // The clockwise negation in ArcAngle(batch, pt) is undone here, so the numerator and
        // endAngle - startAngle are both raw Atan2 differences with the same sign. For clockwise,
        // start 0, end -π/2 and a point at -π/4 give 0.5.
        return Utils.Ratio(arcAngle, 0, (batch.endAngle - batch.startAngle));
    }

    /// <summary>
    /// Return's this point's offset outline ratio against the given segment, which is a subset of the total
    /// corners.
    /// </summary>
    /// <param name="pt">Point.</param>
    /// <param name="segment">
    /// Which segment this curve is laid out along, starting with 0. segment - 1 and segment are used to find
    /// the corners.
    /// </param>
    /// <returns>
    /// The outline segment ratio, starting at 0. Values between 0 and 1 indicate that the distance is from
    /// the start of the segment to the end. Values less can occur for the first segment and correspond to
    /// overrunning the chord of the curve. 0 and 1 also indicate overrunning the chord of the curve.
    /// </returns>
    public float OutlineSegmentRatio(Vector3 pt, int segment)
    {
        // This is only meaningful on a cornered curve after UpdateCurve, since _directions is null
        // otherwise, and segment must lie in 0..numCorners.
        Vector3 segStart = GetCornerPt(segment - 1);
        Vector3 segEnd = GetCornerPt(segment);

        // We will project to the direction of the segment.
        Vector3 dir = _directions[segment];

        // We need to project onto the vector between the start and end of the corner. We can do this
        // using two rays, which we construct by using the corner directions. Each uses the 
        // opposite direction corner as the pt. The resulting intersection will always be within
        // the boundary (and for the first corner, will match the start of the curve; for the second,
        // the end).
        Vector3 cDir = (pt - arcCentre).normalized;
        Vector3 isect;
        // The ray from the arc centre through pt is cut against the segment's line, so points off
        // the polyline are projected radially onto it. If the rays miss, pt is used as it is.
        if (Utils.IsectRaysXZ(out isect, segStart, dir, arcCentre, cDir))
        {
            pt = isect;
        }

        return Utils.Ratio(pt, segStart, segEnd);
    }

    /// <summary>
    /// As a outline, but accounting for possible cornering. This involves changes to RadialDist, ArcRatio and ArcLength (all by using fast
    /// operations - this isn't costly to call) but for ArcDist, I didn't know what would involve, at least, THINK about it,
    /// very carefully. So I made a new OutlineRatio which accounts for everything - use it.
    /// In addition, you can use OutlineLength which combines this computaiton with ArcLength to account for cornering.
    /// You should have enough to compute with full cornering anywhere in the curve geometry system.
    /// </summary>
    /// <param name="pt">The point to compute the ratio for.</param>
    /// <param name="arcRatio">
    /// You can pass the result of calling ArcRatio(pt), if the caller already has it, as a time saver. Otherwise, we compute that
    /// ratio ourselves. This shows up in profiles as significant (we call it for each curve and interpolated curve for eachdoor) so
    /// it's worth passing around for cornered curves.
    /// </param>
    public float OutlineRatio(Vector3 pt, float arcRatio = float.MaxValue)
    {
        // This must run before the segment lookup below, which reads _cornerRatios built by it.
        UpdateCurve();

        // float.MaxValue marks the value as not supplied, so passing it explicitly also causes a
        // recomputation.
        if (arcRatio == float.MaxValue)
        {
            arcRatio = ArcRatio(pt);
        }

        // If this isn't a curve, the arcRatio is correct, or if it is, but it isn't cornered, use that value because it is
        // correct (isn't just a substitute for a cornered outline ratio).
        if (!IsCurved() || _modifier == CurveModifier.None)
        {
            return arcRatio;
        }
        else
        {
            // The ratio of the pt to the whole curve tells us which segment the pt lies along.
            int segment = GetCorneredSegmentIndex(arcRatio);

            // Now we can compute a ratio of the pt along that segment. It seems like we did a lot of work to get
            // here --- we could have just found the ratio that gets us here. Ah well.
            float segmentRatio = OutlineSegmentRatio(pt, segment);

            // Corner i sits at outline ratio (2i + 1) / (2n), halfway between its two tangent
            // samples. With n = 2, segment 0 maps to 0..0.25, segment 1 to 0.25..0.75 and segment
            // 2 to 0.75..1. The first and last segments get half the length because they run from
            // an end point to a corner.
            int numCorners = this.numCorners;

            // Given the index of the corner, compute what fraction the start and end of this segment lie along.
            // 0 lies before the 0th but indicates where our interpolation will start. The extrapolation
            // will hit the chord.
            float offsetStart = (segment * 2 - 1) / (((float)numCorners) * 2);
            // For segment 0 the formula gives (0 - 1) / (2n), which is negative, so that segment
            // starts at 0 instead.
            if (offsetStart < 0)
            {
                offsetStart = 0;
            }

            float offsetLength = 1.0f / numCorners;
            if (segment == 0 || segment == numCorners)
            {
                offsetLength /= 2;
            }

            return offsetStart + segmentRatio * offsetLength;
        }
    }

    /// <summary>
    /// Returns the local curve coordinate for ArcCentre. Positive indicates clockwise arcs inside the curve, and 
    /// counterclockwise arcs outside of the curve.
    /// </summary>
    /// <param name="pt">Point.</param>
    public float RadialOffset(Vector3 pt)
    {
        // Radial distance only works for points that lie on the horizontal plane. Projecting them into the plane
        // would force their length to be longer than otherwise. Follow up checks will ensure they lie within
        // the world y and height range, so checking here is not strictly needed.
        pt.y = 0;

        if (!IsCurved())
        {
            return -Vector3.Dot(pt - startPt, GetNormalUncurved3D());
        }

        // For a clockwise radius 5, a point 7 from the centre gives 2; counter-clockwise gives -2.
        float result = (pt - arcCentre).magnitude - radius;

        if (!arcClockwise)
        {
            result = -result;
        }

        return result;
    }

    /// <summary>
    /// Optimization for repeated calls to GetPtAtRatio that need to be fast, such as for each tri of floor.
    /// </summary>
    public BatchGetPtData PrepareBatchGetPt()
    {
        UpdateCurve();

        BatchGetPtData batch = new BatchGetPtData();
        batch.startPt = startPt;
        batch.endPt = endPt;

        // A straight batch carries only the endpoints. Its radii and angles keep their defaults,
        // and only the straight branches of the batch methods run on it.
        if (!IsCurved())
        {
            return batch;
        }

        var toCurveStart = batch.startPt - arcCentre;
        var toCurveEnd = batch.endPt - arcCentre;
        batch.startRadius = toCurveStart.magnitude;
        batch.endRadius = toCurveEnd.magnitude;

        // Only x and z are normalised because Atan2 below reads just those two components.
        toCurveStart.x /= batch.startRadius;
        toCurveStart.z /= batch.startRadius;
        toCurveEnd.x /= batch.endRadius;
        toCurveEnd.z /= batch.endRadius;


        batch.startAngle = Mathf.Atan2(toCurveStart.z, toCurveStart.x);
        batch.endAngle = Mathf.Atan2(toCurveEnd.z, toCurveEnd.x);

        // Atan2 returns angles in -π..π, so the end angle is moved a full turn when needed to make
        // the sweep follow the winding: clockwise runs downward, counter-clockwise upward. For
        // example, counter-clockwise from 170° to -170° becomes 170° to 190°, a 20° sweep rather
        // than 340°.
        if (arcClockwise)
        {
            // Small optimization.
            if (batch.endAngle > batch.startAngle)
            {
                batch.endAngle -= 2 * Mathf.PI;
            }
        }
        else
        {
            // Small optimization.
            if (batch.endAngle < batch.startAngle)
            {
                batch.endAngle += 2 * Mathf.PI;
            }
        }
        return batch;
    }

    /// <summary>
    /// Optimization of GetPtAtRatio for repeated calls, fast for each tri of floor.
    /// </summary>
    public Vector3 GetPtAtRatio(BatchGetPtData batch, float ratio, float offset = 0f, bool modified = true)
    {
        if (!IsCurved())
        {
            Vector3 straightPt = Vector3.LerpUnclamped(batch.startPt, batch.endPt, ratio);
            if (offset != 0)
            {
                straightPt -= offset * (GetNormalUncurved3D());
            }
            return straightPt;
        }

        // The radius will be different at the start and end, grading linearly from one to the other.
        float curveRadius = Mathf.LerpUnclamped(batch.startRadius, batch.endRadius, ratio);
        // A positive offset grows the radius on clockwise curves and shrinks it on
        // counter-clockwise ones, matching the sign RadialOffset uses. For an unmodified arc with
        // both endpoints at the radius and the centre at y = 0, RadialOffset of the result gives
        // back the offset.
        if (offset != 0)
        {
            if (arcClockwise)
            {
                curveRadius += offset;
            }
            else
            {
                curveRadius -= offset;
            }
        }



        // The angle around the curve where we find the point is the angle where we started, plus the delta
        // to the end times the ratio. 
        float theta = Mathf.LerpUnclamped(batch.startAngle, batch.endAngle, ratio);
        // This guards against a NaN angle, for example when an endpoint sits on the arc centre and
        // the division by its zero radius produced 0/0.
        theta = Utils.FloatNaNValueSetToZero(theta);

        // Compute an X,Z vector. You can imagine that the end of this vector falls somewhere along a unit circle, so
        // it's length is 1.
        Vector3 curveNorm = new Vector3(Mathf.Cos(theta), 0, Mathf.Sin(theta));

        // Compute a local X,Z vector in relation to the circle center. Its length is equal to the curve radius.
        Vector3 perpOff = curveNorm * curveRadius;


        if (modified && _modifier == CurveModifier.Cornered)
        {
            // Which segment does the vector lie along, using outline ratio.

            // But it doesn't lie on this; it lies "towards the line segment" a little.

            // Find the segment, and find the closest pt on the perpOff line into the segment. Can do optimized version.

            int segment = GetCorneredSegmentIndex(ratio);
            // Any point on the segment's line will do as the ray origin. Segment s lies on the
            // tangent line with direction _directions[s], and corner s lies on that same line. For
            // the last segment GetCornerPt returns endPt, which lies on the end tangent.
            Vector3 segStart = GetCornerPt(segment);
            // Now intersect it directly against the new curve, hopefully that intersection will be within the
            // segment's distance.
            Vector3 segDir = _directions[segment];

            // The offset shifts the edge parallel to itself, so the point is found on the shifted
            // polygon edge along the same radial ray.
            if (offset != 0f)
            {
                // Shift the segment perpendicular to its direction by the offset.
                segStart += Utils.CounterClock90(segDir) * offset;
            }

            Vector3 isectPt;
            // If the radial ray misses the edge, the unmodified arc point is kept.
            if (Utils.IsectRaysXZ(out isectPt, segStart, segDir, arcCentre, curveNorm))
            {
                perpOff = isectPt - arcCentre;
            }
        }

        return arcCentre + perpOff;
    }

    /// <summary>
    /// Get a pt give a ratio between the end points of the curve. Returns a point that lies 
    /// offset perpendicular to the curve. (A positive offset lies outside of the curve.)
    /// </summary>
    /// <param name="ratio">Ratio from 0 (start) to 1 (end) between the end points of the curve.</param>
    /// <param name="offset">The offset perpendicular to the curve. Positive is outside of the curve.</param>
    public Vector3 GetPtAtRatio(float ratio, float offset = 0f, bool modified = true)
    {
        UpdateCurve();

        var startPt = Utils.Vector3NaNValueSetToZero(this.startPt);
        var endPt = this.endPt;

        if (!IsCurved())
        {
            Vector3 straightPt = Utils.Interp(startPt, endPt, ratio);
            if (offset != 0)
            {
                straightPt -= offset * (GetNormalUncurved3D());
            }
            return straightPt;
        }

        // To find points along parameterized arc, we will need vectors from the center of the arc to the
        // two end points: c_i and c_j. The angle between them can be called small_delta.
        var c_i = startPt - arcCentre;
        var c_j = endPt - arcCentre;

        // The radius (length) of the two vectors
        float r_i = c_i.magnitude;
        float r_j = c_j.magnitude;

        // The radius of the parametric arc linearly increments from r_i to r_j across parameterization. 
        float curveRadius = Mathf.LerpUnclamped(r_i, r_j, ratio);
        if (offset != 0)
        {
            if (arcClockwise)
            {
                curveRadius += offset;
            }
            else
            {
                curveRadius -= offset;
            }
        }



        // Normalize the two vectors to arrive at X,Z components.
        c_i /= r_i;
        c_j /= r_j;

        // Compute the angle between the normalized vectors (don't need the delta). Note the unit vectors
        // form a right triangle with the X axis and Z axis.
        float theta_i = Mathf.Atan2(c_i.z, c_i.x);
        float theta_j = Mathf.Atan2(c_j.z, c_j.x);

        // We always want delta in radians clockwise. If that's clockwise-by-default, do nothing, otherwise
        // find the counter-clockwise angle.
        if (arcClockwise)
        {
            // The delta angles guch as from -90 degrees to +90 degrees. We want go the right way around.
            if (theta_j > theta_i)
            {
                theta_j -= Mathf.PI * 2;
            }
        }
        else
        {
            // The delta from 90 degrees to -90 degrees. We want go the right way around.
            if (theta_j < theta_i)
            {
                theta_j += Mathf.PI * 2;
            }
        }

        // The angle around the curve where we find the point is the angle where we started, plus the delta
        // to the end times the ratio. 
        float theta = Mathf.LerpUnclamped(theta_i, theta_j, ratio);

        // Compute an X,Z vector. You can imagine that the end of this vector falls somewhere along a unit circle, so
        // it's length is 1.
        Vector3 curveNorm = new Vector3(Mathf.Cos(theta), 0, Mathf.Sin(theta));

        // Compute a local X,Z vector in relation to the circle center. Its length is equal to the curve radius.
        Vector3 perpOff = curveNorm * curveRadius;


        if (modified && _modifier == CurveModifier.Cornered)
        {
            // Which segment does the vector lie along, using outline ratio.

            // But it doesn't lie on this; it lies "towards the line segment" a little.

            // Find the segment, and find the closest pt on the perpOff line into the segment. Can do optimized version.

            int segment = GetCorneredSegmentIndex(ratio);
            // This works the same way as the batch overload: corner `segment` lies on the
            // segment's line, and for the last segment that point is endPt.
            Vector3 segStart = GetCornerPt(segment);
            // Now intersect it directly against the new curve, hopefully that intersection will be within the
            // segment's distance.
            Vector3 segDir = _directions[segment];

            if (offset != 0f)
            {
                // Shift the segment perpendicular to its direction by the offset.
                segStart += Utils.CounterClock90(segDir) * offset;
            }

            Vector3 isectPt;
            if (Utils.IsectRaysXZ(out isectPt, segStart, segDir, arcCentre, curveNorm))
            {
                perpOff = isectPt - arcCentre;
            }
        }

        return arcCentre + perpOff;
    }

    /// <summary>
    /// Optimization of the above for batch gets.
    /// </summary>
    public Vector3 GetPtAtDist(BatchGetPtData batch, float dist, float offset = 0f)
    {
        if (!IsCurved())
        {
            return startPt + dist * dir;
        }

        // modified is false, so points found by distance follow the true arc even on cornered
        // curves.
        return GetPtAtRatio(batch, DistToRatio(dist), offset, false);
    }

    /// <summary>
    /// Returns a point that lies fractionally along the curve from the start point to the end point at fraction 
    /// dist, and which is offset perpendicular to the curve by offset. The offset is always in world 
    /// coordinates (so a given offset yields that exact distance in feet, for example.)
    /// </summary>
    /// <param name="offset">The offset perpendicular to the curve point we are finding.</param>
    public Vector3 GetPtAtDist(float dist, float offset = 0f)
    {
        if (!IsCurved())
        {
            return startPt + dist * dir - offset * GetNormalUncurved3D();
        }

            return GetPtAtRatio(DistToRatio(dist), offset, false);
    }


    /// <summary>
    /// Converts a length in distance to a ratio from 0 to 1.
    /// </summary>
    /// <returns>The to ratio.</returns>
    public float DistToRatio(float dist)
    {
        // A zero arc length, such as with coincident endpoints, gives infinity or NaN here.
        return dist / ArcLength();
    }

    /// <summary>
    /// Converts a ratio to distance along the arc.
    /// </summary>
    /// <returns>The to dist.</returns>
    public float RatioToDist(float ratio)
    {
        return ratio * ArcLength();
    }

    /// <summary>
    /// Finds the parametric pt given the curve arguments in world coordinates on the chord
    /// at the perpendicular location most like the pt.
    /// </summary>
    /// <param name="pt">Pt.</param>
    public Vector3 GetNearestPt(Vector3 pt)
    {
        // If we are linear, just imagine the arc is radius 0.
        Vector3 norm = GetNormal(pt, false);
        // A zero normal occurs when pt sits on the arc centre or the chord direction is zero. No
        // nearest direction exists there, so the start point stands in.
        if (Utils.AlmostZero(norm))
        {
            return startPt;
        }
        if (IsCurved())
        {
            // GetNormal negates the radial vector on concave curves, so both branches land on the
            // point of the circle facing pt. The straight branch removes the component along the
            // uncurved normal, leaving pt projected onto the chord line.
            if (IsCurvedConvex())
            {
                return arcCentre + radius * norm;
            }
            else
            {
                return arcCentre - radius * norm;
            }
        }
        else
        {
            // Project pt onto normal.
            return pt - Vector3.Dot(pt - startPt, norm) * norm;
        }
    }

    /// <summary>
    /// Returns the nearest location on the arc or chord, with constrained by the ends.
    /// </summary>
    /// <param name="pt">Location to find nearest to.</param>
    public Vector3 GetNearestPtClamped(Vector3 pt)
    {
        pt = GetNearestPt(pt);
        float ratio = ArcRatio(pt);
        // Clamping keeps the height of the projected point, so only x and z snap to the endpoint.
        if (ratio < 0)
        {
            return Utils.SetY(startPt, pt.y);
        }
        else if (ratio > 1)
        {
            return Utils.SetY(endPt, pt.y);
        }
        else
        {
            return pt;
        }
    }



    /// <summary>
    /// Distance from the "line" to the point. If thickness is positive, shortens the distance by the amount 
    /// of the thickness
    /// </summary>
    /// <returns>The distance from curve.</returns>
    /// <param name="pt">Pt.</param>
    public float GetDistanceFromCurve(Vector3 pt, float thickness = 0)
    {
        // A little bit of difficulty: If we found our point beyond the bounds of the curve, we have to measure
        // from the end points, not from the line.
        float ratio = ArcRatio(pt);
        // Past either end the distance is measured horizontally to that endpoint and the thickness
        // is not subtracted. Within the span, half the thickness is taken off and the result never
        // drops below 0.
        if (ratio < 0)
        {
            Vector3 delta = pt - startPt;
            delta.y = 0;
            return delta.magnitude;
        }
        else if (ratio > 1)
        {
            Vector3 delta = pt - endPt;
            delta.y = 0;
            return delta.magnitude;
        }

        Vector3 nearest = GetNearestPt(pt);
        return Mathf.Max((pt - nearest).magnitude - thickness / 2, 0);
    }

    public bool IsPtOnCurve(Vector3 pt, float thickness = 0)
    {
        // A tolerance of 0.001 absorbs floating error in the distance.
        return ((GetDistanceFromCurve(pt, thickness)) <= 0.001f);
    }

    /// <summary>
    /// Returns false if drop fails, otherwise dropped pt.
    /// </summary>
    /// <param name="pt">Point.</param>
    public bool DropPerpOrFail(out Vector3 dropPt, Vector3 pt)
    {
        dropPt = GetNearestPt(pt);

        float ratio = ArcRatio(dropPt);

        return (ratio >= 0 && ratio <= 1);
    }



    public Vector2 GetNormalUncurved2D()
    {
        // This turns the chord direction a quarter turn in the XZ plane: dir (1, 0, 0) gives (0,
        // -1).
        return new Vector2(dir.z, -dir.x);
    }

    public Vector3 GetNormalUncurved3D()
    {
        return Utils.To3D(GetNormalUncurved2D());
    }

    public Vector2 GetNormal(Vector2 pt, bool modified = true)
    {
        // This runs before the cornered branch, which reads _directions.
        UpdateCurve();

        Vector2 norm;
        if (IsCurved())
        {
            // On cornered curves the normal is constant along each polyline edge, taken from that
            // segment's direction, rather than pointing from the centre.
            if (modified && _modifier == CurveModifier.Cornered)
            {
                int segment = GetCorneredSegmentIndex(ArcRatio(Utils.To3D(pt)));
                return Utils.Clock90(Utils.To2D(_directions[segment]));
            }
            else
            {

                norm = pt - Utils.To2D(arcCentre);
                norm.Normalize();

                if (!IsCurvedConvex())
                {
                    norm = -norm;
                }
            }
        }
        else
        {
            norm = GetNormalUncurved2D();
        }

        return norm;
    }

    public Vector3 GetNormal(Vector3 pt, bool modified = true)
    {
        return Utils.To3D(GetNormal(Utils.To2D(pt), modified));
    }

    public Vector2 GetDirection(Vector2 pt, bool modified = true, SubdivisionType subDiv = SubdivisionType.Smooth)
    {
        if (!IsCurved())
        {
            return Utils.To2D(dir);
        }

        return Utils.CounterClock90(GetNormal(pt, modified));
    }

    public Vector3 GetDirection(Vector3 pt, bool modified = true, SubdivisionType subDiv = SubdivisionType.Smooth)
    {
        return Utils.To3D(GetDirection(Utils.To2D(pt), modified, subDiv));
    }

    /// <summary>
    /// Converts the world-coordinate point on this curve into a local parametric coordinate in which:
    /// .x is an offset from the chord start along the chord (same as world),
    /// .y is the same as the world y (this may be too subtle - not sure), and
    /// .z is the radial offset, which lies on the vector from the start of the chord to the arcCenter.
    /// </summary>
    /// <returns>The to parametric.</returns>
    /// <param name="pt">Pt.</param>
    public Vector3 LocalToParametric(Vector3 pt)
    {
        // x is the arc distance from the start and z is RadialOffset. ParametricToLocal feeds
        // these back to GetPtAtDist as the distance and the offset.
        float length = ArcDist(pt);
        float offset = RadialOffset(pt);

        return new Vector3(length, pt.y, offset);
    }

    /// <summary>
    /// Inverse of LocalToParametric. Pt and arguments as defined there.
    /// </summary>
    /// <returns>The to local.</returns>
    /// <param name="paramPt">Point.</param>
    public Vector3 ParametricToLocal(Vector3 paramPt)
    {
        Vector3 pt = GetPtAtDist(paramPt.x, paramPt.z);
        pt.y = paramPt.y;
        return pt;
    }

    /// <summary>
    /// Converts a local Euclidian vector (which has no meaning in parametric coordinates, but is used for purposes like
    /// the door's up vector.
    ///
    /// If vec is the local vector and result is the parametric representation,
    /// The result.x is the amount along the curve in the direction of this curve's tangent and
    /// The result.y = vec.y and
    /// result.z is the radial offset from the curve if a tangent were built from vec and this curve's tangent.
    ///
    /// The effect is waht happens if you flatten the end of the door back towards this curve while keeping
    /// the up vector the length you are expecting, so you can distort up or down depending on whether the
    /// tangent of the door is directing towards or away from the centre of this curve radius.
    /// </summary>
    /// <param name="start">
    /// The starting point for the vector you are converting. It will always be the left of the door relative
    /// to the center of this curve's radius.
    /// </param>
    /// <param name="vec">Vector.</param>
    public Vector3 LocalToParametricVec(Vector3 start, Vector3 vec)
    {
        // So from the start of the door, we'll build a parametric dir and offset as well.
        Vector3 paraDir = GetDirection(start);
        // The basis is the tangent at start and the reversed normal. ParametricToLocalVec uses the
        // same basis, so z keeps the same sign in both directions.
        Vector3 paraOff = -GetNormal(start);

        // The store x and z indepedently by dotting into the right unit vector base.
        return new Vector3(Vector3.Dot(vec, paraDir), vec.y, Vector3.Dot(vec, paraOff));
    }

    /// <summary>
    /// Intended to invert the above, so that you give a parametric vec and a start, and get a local vec back.
    /// Start has similar meaning in there.
    /// </summary>
    /// <returns>The to parametric vec.</returns>
    /// <param name="start">Start.</param>
    /// <param name="vec">Vector.</param>
    public Vector3 ParametricToLocalVec(Vector3 start, Vector3 vec)
    {
        Vector3 paraDir = GetDirection(start);
        Vector3 paraOff = -GetNormal(start);

        var result = vec.x * paraDir + vec.z * paraOff;
        result.y = vec.y;
        return result;
    }


    /// <summary>
    /// Used to snap the arcHeight when it is changed. Prevents changes of less than 0.2 feet, and snaps
    /// to values given 0.2 feet as either positive (move out, arcClockwise = false) or negative (move in, 
    /// arcClockwise = true) numbers.
    /// </summary>
    /// <param name="arcH"></param>
    public float SnapArcHeight(float arcH, float snapDist=0.2f)
    {
        return Utils.SnapArcHeight(arcH, ChordLength(), snapDist);
    }


     /// <summary>
    /// Returns true when two curves would be parallel and separated by a true distance. This uses arcCentre to determine
    /// whether they are parallel, so is a bit tighter a test than is necessary for many uses.
    /// </summary>
    /// <param name="curve2"></param>
    public bool AlmostParallel(Curve curve2, float eps = 0.001f)
    {
        // Bark if straight mixed with curved.
        if (IsCurved() != curve2.IsCurved())
        {
            return false;
        }

        // For arcs, parallel means concentric within eps; the radii may differ.
        if (IsCurved())
        {
            if (Utils.AlmostEqual(arcCentre, curve2.arcCentre, eps))
            {
                return true;
            }
        }
        else
        {
            if (Utils.AlmostParallel(dir, curve2.dir, eps))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Works only for AlmostParallel, returns distance separation between them, where positive indicates a 
    /// gap over them. Tolerates 0.001f of wiggle against imprecision.
    /// </summary>
    /// <param name="curve2">Curve2.</param>
    public bool IfParallelGetSeparation(Curve curve2, out float dist, float eps = 0.001f)
    {
        dist = 0;

        // Bark if straight mixed with curved.
        if (IsCurved() != curve2.IsCurved())
        {
            return false;
        }

        if (IsCurved())
        {
            if (Utils.AlmostEqual(arcCentre, curve2.arcCentre, eps))
            {
                // If the radii are bigger, that's positive dist, and we just need to multiply by IsCurvedConvex
                // to figure it out.
                dist = (curve2.radius - radius);
                // A convex curve of radius 5 against a concentric curve2 of radius 7 gives 2; the
                // same pair on a concave curve gives -2.
                if (!IsCurvedConvex())
                {
                    dist = -dist;
                }
                return true;
            }
        }
        else
        {
            if (Utils.AlmostParallel(dir, curve2.dir, eps))
            {
                // For straight curves the separation is curve2's start point measured along this
                // curve's uncurved normal.
                dist = Vector3.Dot(curve2.startPt - startPt, GetNormalUncurved3D());

                return true;
            }
        }

        return false;
    }


    /// <summary>
    /// Returns false if no intersection exists, otherwise the intersection pt. Optionally will provide
    /// the intersection point near keepPt; if keepPt is given, when ray intersection fails or lands far
    /// away, we pick the side of the curve that lies close to keepPt.
    /// </summary>
    /// <param name="isectPt"> Out result. The point the curve intersects if it does not fail.</param>
    /// <param name="whichEnd">Which end of this curve to try to extend.</param>
    /// <param name="startPt2">
    /// The start point of the other curve. When the curve is straight we can just prolong 
    /// directly from this chord also.
    /// </param>
    /// <param name="endPt2">
    /// The endpoint of the other curve.
    /// </param>
    /// <param name="dir2">
    /// The direction of the chord of the other curve.
    /// </param>
    /// <param name="arcCentre2">
    /// The arc centre of the other curve.
    /// </param>
    /// <param name="radius2">
    /// The radius of the other curve, -1 if it is straight.
    /// </param>
    /// <param name="clockwise2">
    /// Whether the other curve is clockwise.
    /// </param>
    /// <param name="keepPt">
    /// The point we "keep", in such a case that we have to pick an intersection. We pick the intersection closest to
    /// this point.
    /// </param>
    /// <param name="offset">When non-zero, offset the point by the given value.</param>
    /// <param name="optionalStartPt1">When non-null, use this instead of startPt.</param>
    /// <param name="optionalEndPt1">When non-null, use this instead of endPt.</param>
    /// <param name="optionalStartPt2">When non-null, use this instead of startPt2.</param>
    /// <param name="optionalEndPt2">When non-null, use this instead of endPt2.</param>
    public bool GetIntersectionPt(out Vector3 isectPt, WhichEnd whichEnd, 
        Vector3 startPt2, Vector3 endPt2, Vector3 dir2, Vector3 arcCentre2 = default(Vector3),
        float radius2 = -1f, bool clockwise2 = true, Vector3? keepPt = null, MayExtend mayExtend = MayExtend.Neither, float offset = 0f, float offset2 = 0f,
        Transform transform=null, Transform transform2=null, Vector3? nearIsect=null, 
        Vector3? optionalStartPt1=null, Vector3? optionalEndPt1=null, Vector3? optionalStartPt2=null, Vector3? optionalEndPt2=null,
        string name2="curve2")
    {
        // In the line-line case this stays unused, because doEnd2 is false and it is never chosen.
        Vector3 isectPt2 = Vector3.zero;    // Alt in case we turn up two, so we can pick the one closest to near
        Vector3 startPt = GetEndpoint(whichEnd);
        bool step1 = true, doEnd2 = true;

        // CheckAlong2 is read and then stripped, so the comparisons with Neither and Both below
        // see only the extension flags.
        bool mayExtendAlong2 = Utils.HasBit((int)mayExtend, (int)MayExtend.CheckAlong2);
        mayExtend = (MayExtend)Utils.ClearBits((int)mayExtend, (int)MayExtend.CheckAlong2);

        // Optional optimization reduces hash lookup for each curve.
        var startPt1 = this.startPt;
        var endPt1 = this.endPt;

        // See if desired.
        if (optionalStartPt1.HasValue)
        {
            startPt1 = optionalStartPt1.Value;
        }

        if (optionalEndPt1.HasValue)
        {
            endPt1 = optionalEndPt1.Value;
        }

        if (optionalStartPt2.HasValue)
        {
            startPt2 = optionalStartPt2.Value;
        }

        if (optionalEndPt2.HasValue)
        {
            endPt2 = optionalEndPt2.Value;
        }

        bool otherCurvy = (radius2 > 0);

        // CASE 1: TWO LINES
        if (!IsCurved() && !otherCurvy)
        {
            // Two lines cross at most once, so there is no second intersection to fall back on.
            doEnd2 = false;
            
            // The normal at the end of the line. We offset the starting point if desired, but not the ending one.
            var norm = GetNormal(startPt);
            Vector3 vertOff = startPt + norm * offset;

            // The direction of the other end of the cross-wall.
            var dirPerp2 = Utils.Clock90(dir2);
            Vector3 vertOff2 = startPt2 + dirPerp2 * offset2;

            // The "walls" here are lines splitting the floor, so we need to offset them.
            Vector3 self = dir;
            Vector3 other = dir2;

            if (transform != null)
            {
                vertOff = transform.TransformPoint(vertOff);
                self = transform.TransformVector(self);
            }

            if (transform2 != null)
            {
                vertOff2 = transform2.TransformPoint(vertOff2);
                other = transform2.TransformVector(other);
            }
            // With no crossing, the out value still needs a point. The offset start is used and
            // step1 reports the failure.
            if (!Utils.IsectRaysXZ(out isectPt, vertOff, self, vertOff2, other))
            {
                step1 = false;
                // Need a value to return 
                isectPt = vertOff;
            }
        }

        // CASE 2: CWE+LINE
        else if (!IsCurved())
        {
            // Normal returned here is always the normal to the line even thought it's a circle. (Ugh...but it makes
            //"ribbing" for the floor; sacrifice normal quality for better floor/ceiling generation.)
            var norm = GetNormalUncurved3D();
            Vector3 vertOffCenter = startPt + norm * offset;
            Vector3 self = dir;

            if (transform != null)
            {
                vertOffCenter = transform.TransformPoint(vertOffCenter);
                self = transform.TransformVector(self);
            }

            if (transform2 != null)
            {
                arcCentre2 = transform2.TransformPoint(arcCentre2);
            }

            // Flip if the curve is clockwise.
            float b = 1;
            // offset2 shrinks the other circle's radius for clockwise curves and grows it for
            // counter-clockwise ones.
            if (clockwise2)
            {
                b = -1;
            }

            // A result of 0 or less means the line misses the circle.
            if (Utils.CircleIsectLine(out isectPt, out isectPt2, arcCentre2, radius2 + offset2 * b, vertOffCenter, self) <= 0)
            {
                step1 = false;
            }
        }

        // CASE 3: LINE+CWE
        else if (!otherCurvy)
        {
            var dirPerp2 = Utils.Clock90(dir2);
            Vector3 vertOff2 = endPt2 + dirPerp2 * offset2;

            // The "walls" here are lines splitting the floor, so we need to offset them.
            // The other end is the one closes to the line, so the line must be infinitely projected.
            Vector3 other = dir2;

            if (transform2 != null)
            {
                vertOff2 = transform2.TransformPoint(vertOff2);
                other = transform2.TransformVector(other);
            }

            // This wall isn't straight, so offset it by postive to move it into the room for convex walls. (The 
            // arcCentre is "outside" of the wall.)
            Vector3 myCenter = arcCentre;

            if (transform != null)
            {
                myCenter = transform.TransformPoint(myCenter);
            }

            // Now try to find an intersection first around the other end of the line.
            float x = 1;
            // The offset grows this circle's radius when the curve is convex and shrinks it when
            // concave.
            if (!IsCurvedConvex())
            {
                x = -1;
            }
            if (Utils.CircleIsectLine(out isectPt, out isectPt2, myCenter, radius + offset * x, vertOff2, other) <= 0)
            {
                step1 = false;
            }
        }

        // CASE 4: CWE+CWE
        else
        {
            // Both curves. What we do is we a circle at our center and make it larger or smaller by our offset
            // amount. (i.e., if it is a concave curve, we make the circle bigger, if convex make it smaller.) Same
            // for the other curve. Then we find intersections between those two circles.
            Vector3 myCenter = arcCentre;

            if (transform != null)
            {
                myCenter = transform.TransformPoint(myCenter);
            }

            if (transform2 != null)
            {
                arcCentre2 = transform2.TransformPoint(arcCentre2);
            }
            
            float x = 1;
            if (!IsCurvedConvex())
            {
                x = -1;
            }

            float y = 1;
            if (clockwise2)
            {
                y = -1;
            }

            if (Utils.CircleIsectCircle(out isectPt, out isectPt2, myCenter, radius + offset * x, arcCentre2, radius2 + offset2 * y, startPt) <= 0)
            {
                step1 = false;
            }
        }


        // When transform is given, the reference point is moved into the same space as the
        // intersections; nearIsect, when given, is used as it is. The candidate closer to the
        // reference becomes the primary one.
        if (doEnd2)
        {
            // We got two intersections. Pick the one closer to the start point as the 
            // new intersection.
            if (nearIsect != null)
            {
                startPt = nearIsect.Value;
            }
            else if (transform != null)
            {
                startPt = transform.TransformPoint(startPt);
            }

            if ((isectPt2 - startPt).sqrMagnitude < (isectPt - startPt).sqrMagnitude)
            {
                Utils.Swap(ref isectPt, ref isectPt2);
            }
        }

        // When a check fails and the alternate intersection is still available, switch to it and re-run the checks.
        bool retry = true;
        // The loop runs at most twice. Every retry first clears doEnd2, and retry is only set
        // while doEnd2 is still true, so the second intersection gets exactly one full pass
        // through all the checks.
        while (step1 && retry)
        {
            retry = false;

            UnityEngine.Profiling.Profiler.BeginSample("keepPt");
            if (step1 && keepPt != null)
            {
                Vector3 isectPt1 = isectPt;
                Vector3 keepPt1 = keepPt.Value;

                if (transform != null)
                {
                    isectPt1 = transform.InverseTransformPoint(isectPt1);
                    keepPt1 = transform.InverseTransformPoint(keepPt1);
                }

                // Both distances are measured in this curve's local space. For the Start end they
                // are negated, so in either case the intersection fails if it lies past keepPt
                // toward the other end of this curve.
                float dist = ArcDist(isectPt1);
                float keepDist = ArcDist(keepPt1);

                if (whichEnd == WhichEnd.Start)
                {
                    dist = -dist;
                    keepDist = -keepDist;
                }

                // Don't allow us to cross the keepPt.
                if (dist < keepDist)
                {
                    // Maybe the swapped pt works well, check it.
                    if (doEnd2)
                    {
                        doEnd2 = false;
                        isectPt = isectPt2;
                        retry = true;
                    }
                    else
                    {
                        SketchLog("GetIntersectionPt " + name + " to " + name2 + ": fail: dist " + dist + " < keepDist " + keepDist);
                        step1 = false;
                    }
                }
            }
            UnityEngine.Profiling.Profiler.EndSample();

            if (retry)
            {
                continue;
            }

            UnityEngine.Profiling.Profiler.BeginSample("other end check");
            // The other curve's span is checked unless both ends may extend.
            if (step1 && mayExtend != MayExtend.Both)
            {
                var isect2Local = isectPt;
                if (transform2 != null)
                {
                    isect2Local = transform2.InverseTransformPoint(isect2Local);
                }

                // Compute where the intersection lies along client curve. If it lies on the line, we lose.
                float isectDist1 = ArcDist(isect2Local, startPt2, endPt2, dir2, arcCentre2, radius2, clockwise2);
                float isect2Start = ArcDist(startPt2, startPt2, endPt2, dir2, arcCentre2, radius2, clockwise2);
                float isect2End = ArcDist(endPt2, startPt2, endPt2, dir2, arcCentre2, radius2, clockwise2);
                // The bounds are sorted so the test does not depend on the sign ArcDist gives
                // along the other curve.
                if (isect2End < isect2Start)
                {
                    Utils.Swap(ref isect2Start, ref isect2End);
                }

                // For a span of 0..10, the default accepts -0.001..10.001. With CheckAlong2 it
                // accepts only 0.001..9.999, so an intersection touching the other curve's
                // endpoint fails.
                if (mayExtendAlong2)
                {
                    if (isectDist1 <= isect2Start + 0.001f || isectDist1 >= isect2End - 0.001f)
                    {
                        step1 = false;
                    }
                }
                else
                {
                    if (isectDist1 < isect2Start - 0.001f || isectDist1 > isect2End + 0.001f)
                    {
                        step1 = false;
                    }
                }

                if (!step1)
                {
                    // step1 is reset for the second candidate, and every check, including keepPt,
                    // runs on it again.
                    if (doEnd2)
                    {
                        doEnd2 = false;
                        isectPt = isectPt2;

                        // Re-check bounds against client line.
                        step1 = true;
                        retry = true;
                    }
                    else
                    {
                        SketchLog("GetIntersectionPt " + name + " to " + name2 + ": past end of other: dist " + isectDist1 + " < startDist " + isect2Start + " or > endDist " + isect2End);
                    }
                }
            }
            UnityEngine.Profiling.Profiler.EndSample();

            if (retry)
            {
                continue;
            }

            UnityEngine.Profiling.Profiler.BeginSample("this end check");
            // This curve's own span is checked only when neither end may extend. The bounds come
            // from startPt1 and endPt1, so the optional overrides apply.
            if (step1 && mayExtend == MayExtend.Neither)
            {
                var isectLocal = isectPt;
                if (transform != null)
                {
                    isectLocal = transform.InverseTransformPoint(isectLocal);
                }

                // Compute where the intersection lies along this curve. If it lies on the line, we lose.
                float isectDist1 = ArcDist(isectLocal);
                float isect1Start = ArcDist(startPt1);
                float isect1End = ArcDist(endPt1);
                if (isect1End < isect1Start)
                {
                    Utils.Swap(ref isect1Start, ref isect1End);
                }

                if (mayExtendAlong2)
                {
                    if (isectDist1 <= isect1Start + 0.001f || isectDist1 >= isect1End - 0.001f)
                    {
                        step1 = false;
                    }
                }
                else
                {
                    if (isectDist1 < isect1Start - 0.001f || isectDist1 > isect1End + 0.001f)
                    {
                        step1 = false;
                    }
                }

                if (!step1)
                {
                    if (doEnd2)
                    {
                        doEnd2 = false;
                        isectPt = isectPt2;
                        step1 = true;   // But make sure the other isectPt can succeed.
                        retry = true;
                    }
                    else
                    {
                        SketchLog("GetIntersectionPt " + name + " to " + name2 + ": past end of self: dist " + isectDist1 + " < startDist " + isect1Start + " or > endDist " + isect1End);
                    }
                }
            }
            UnityEngine.Profiling.Profiler.EndSample();
        }

        // The height always comes from this curve's end point, whichever end was extended.
        isectPt.y = endPt.y;
        return step1;
    }



    /// <summary>
    /// Does the same thing as GetIntersectionPt, using a curve instead of a bunch of parameters. Also allows 
    /// a null ptr passed for curve2, in which case it returns the point we would be at if we extend nowhere.
    /// </summary>
    /// <returns>The intersection pt.</returns>
    /// <param name="curve2">The other curve.</param>
    public bool GetIntersectionPt(out Vector3 isectPt, WhichEnd whichEnd, Curve curve2, Vector3? keepPt, MayExtend mayExtend, float offset = 0f, float offset2 = 0f,
        Transform transform=null, Transform transform2=null, Vector3? nearIsect=null,
        Vector3? optionalStartPt1=null, Vector3? optionalEndPt1=null, Vector3? optionalStartPt2=null, Vector3? optionalEndPt2=null)
    {
        // Sanity check, but no meaning when we have a null curve
        Vector3 startPt = GetEndpoint(whichEnd);

        if (curve2 == null)
        {
            // With no other curve, the result is the chosen end pushed along its normal by offset,
            // and it is always reported as a success.
            isectPt = startPt + GetNormal(startPt) * offset;

            if (transform != null)
            {
                isectPt = transform.TransformPoint(isectPt);
            }
            return true;
        }

        return GetIntersectionPt(out isectPt, whichEnd, curve2.startPt, curve2.endPt, curve2.dir,
            curve2.arcCentre, curve2.radius, curve2.arcClockwise, keepPt,
            mayExtend, offset, offset2, transform, transform2, nearIsect, 
            optionalStartPt1, optionalEndPt1, optionalStartPt2, optionalEndPt2,
            curve2.name);
    }

    /// <summary>
    /// Produces an outline for the given curve and returns it as a list of edges in topless 3-D outline form.
    /// </summary>
    /// <param name="pts">List of points to be filled.</param>
    /// <param name="includeEnds">Whether to include either end as part of the outline.</param>
    /// <param name="offset">How far, in world coordinates (NOT local or normalized), to offset this outline from
    /// the true curve outline. The outline is offset based on which direction the curve lies in, so a 
    /// "counterclockwise" curve is one whose normal draws lines in the opposite direction.</param>
    /// <param name="startRatio">Only generate outline above this start ratio (0..1). 0 is the start of the
    /// curve.</param>
    /// <param name="endRatio">Only generate outline below this end ratio (0..1). 1 is the end of the curve.
    /// </param>
    /// <param name="startY">When provided, offset all points in the outline to this high ans starting point.
    /// </param>
    /// <param name="endY">As with startY, an optional param that offsets all ending points in the outline
    /// to an ending height.</param>
    /// <param name="numFullCircleSubdivs">How many additional points to use when the arc covers a full
    /// 360 degrees. The number of points used is lesser for partial arcs.</param>
    /// <param name="minSubdivs">The fewest subdivisions used for an arc.</param>
    public void GetOutline(List<Vector3> pts,
                           IncludeEnds includeEnds, 
                           float offset = 0.0f, int options = 0, float startRatio = 0, float endRatio = 1, float startY = 0f, float endY = float.MaxValue, float numFullCircleSubdivs=64f,
                           int minSubdivs=5, BatchGetPtData batch = null)
    {
        // Flip when mirrored.
        bool mirrored = Utils.HasBit(options, (int)OutlineOption.Mirror);
        // Offset ignores curvature, and sometimes this isn't wanted. We use it for creating toplessEnds, for instance.
        bool ignoreCurvature = Utils.HasBit(options, (int)OutlineOption.IgnoreCurvature);

        // Mirroring flips only this local copy, which drives the subdivision count below. The skip
        // test further down reads this.arcClockwise.
        bool arcClockwise = this.arcClockwise;
        if (mirrored)
        {
            Utils.Swap(ref startRatio, ref endRatio);
            arcClockwise = !arcClockwise;
        }

        // For repeated calls, we can batch the computations on the parametric curve.
        if (batch == null)
        {
            // A batch passed in by the caller must come from PrepareBatchGetPt on the current
            // shape.
            batch = PrepareBatchGetPt();
        }

        // Make sure the middle has the right cornering.
        Vector3 startPt = GetPtAtRatio(batch, startRatio, offset);
        // These end points include the offset and, since modified defaults to true, any cornering.
        Vector3 endPt = GetPtAtRatio(batch, endRatio, offset);


        // float.MaxValue means the outline stays flat at startY.
        if (endY == float.MaxValue)
        {
            endY = startY;
        }

        // Frequently processed as Vector3 on inside.
        if (Utils.HasBit((int)includeEnds, (int)IncludeEnds.Start))
        {
            Vector3 startPtInGroundingPlane = new Vector3(startPt.x, startY, startPt.z);

            // Some weird corner cases create degenerate desired outlines. We don't add one of them when we see this.            
            if (pts.Count == 0 || !Utils.AlmostEqual(startPtInGroundingPlane, pts[pts.Count - 1], 0.001f))
            {
                pts.Add(startPtInGroundingPlane);
            }
        }

        if (IsCurved())
        {
            // Skip the middle if the interior or exterior arc overlaps the curve - happens with oSL toplessEnds.
            // When ignoring curvature, we fall through and add all the points, flattening the curve.
            if (!ignoreCurvature)
            {
                // An offset equal to the radius toward the centre collapses the arc to a point,
                // for example a clockwise radius 3 with offset -3. The middle is skipped, and so
                // is the end point.
                if (this.arcClockwise && Utils.AlmostEqual(radius, -offset, 0.001f))
                {
                    return;
                }
                else if (!this.arcClockwise && Utils.AlmostEqual(radius, offset, 0.001f))
                {
                    return;
                }
            }

            if (!Utils.AlmostEqual(startRatio, endRatio, 0.001f))
            {
                if (_modifier == CurveModifier.Cornered)
                {
                    // Find the first and last corner to add and just add them directly. Harder to 
                    // to get a good start and stop working with repeated ratio segments. 
                    int dir = (startRatio <= endRatio) ? 1 : -1;
                    // For a backward walk (dir = -1) the rounding flips and one is subtracted, so
                    // the loop visits the corners between the two ratios in reverse order.
                    int corneredStartSegment = GetCorneredSegmentIndex(startRatio, dir < 0) - (dir < 0 ? 1 : 0);
                    int corneredEndSegment = GetCorneredSegmentIndex(endRatio, dir > 0) - (dir < 0 ? 1 : 0);

                    for (int i = corneredStartSegment; i != corneredEndSegment; i += dir)
                    {
                        Vector3 pt = GetCornerPt(i);

                        if (offset != 0f)
                        {
                            // Corner i is where edge i (direction _directions[i]) meets edge i + 1
                            // (direction _directions[i + 1]), and corner i + 1 also lies on edge i
                            // + 1. Crossing the two shifted edges therefore gives the offset
                            // corner. This needs i + 1 to be at most numCorners.
                            var origOff = pt;
                            var nextOff = GetCornerPt(i + 1);

                            var dirOff = _directions[i];
                            var nextDirOff = _directions[i + 1];

                            // Shift both corners by the offset, then intersect the shifted segment lines.
                            origOff += Utils.CounterClock90(dirOff) * offset;
                            nextOff += Utils.CounterClock90(nextDirOff) * offset;

                            if (Utils.IsectRaysXZ(out var inv, origOff, dirOff, nextOff, nextDirOff))
                            {
                                pt = inv;
                            }
                        }

                        // Heights are spread evenly by corner count, not by each corner's own
                        // ratio. The first corner visited gets startY.
                        float cornerRatio = Mathf.Lerp(startRatio, endRatio, (float)(i - corneredStartSegment) / (corneredEndSegment - corneredStartSegment));

                        float pty = Utils.Interp(startY, endY, cornerRatio);

                        pts.Add(new Vector3(pt.x, pty, pt.z));
                    }
                }
                else
                {
                    Vector3 arcStartPt = GetPtAtRatio(batch, startRatio);
                    Vector3 arcEndPt = GetPtAtRatio(batch, endRatio);

                    // j starts at 1 and stops before clampedNumSubdivs, so neither end is emitted
                    // here; the ends come only from includeEnds. With 5 subdivisions over ratios
                    // 0..1, points are added at 0.2, 0.4, 0.6 and 0.8.
                    int clampedNumSubdivs = Utils.ArcNumSubdivs(
                        out float angle, out float arcLength,
                        arcStartPt - arcCentre, arcEndPt - arcCentre,
                        arcClockwise, numFullCircleSubdivs, minSubdivs);


                    // Skip first point, it is the one we passed.
                    for (int j = 1; j < clampedNumSubdivs; j++)
                    {                        
                        float ratio = Mathf.Lerp(startRatio, endRatio, (float)j / clampedNumSubdivs);

                        Vector3 pt = GetPtAtRatio(batch, ratio, offset);

                        // Position the point appropriately to top and bottom, using outline ratio to determine how
                        // far along the height (vertically) it is supposed to be.
                        float pty = Utils.Interp(startY, endY, ratio);

                        var arcPt = new Vector3(pt.x, pty, pt.z);
                        pts.Add(arcPt);
                    }
                }
            }
        }

        if (Utils.HasBit((int)includeEnds, (int)IncludeEnds.End))
        {
            Vector3 endPtInGroundingPlane = new Vector3(endPt.x, endY, endPt.z);

            // Some weird corner cases create degenerate desired outlines. We don't add one of them when we see this.            
            if (pts.Count == 0 || !Utils.AlmostEqual(endPtInGroundingPlane, pts[pts.Count - 1], 0.001f))
            {
                pts.Add(endPtInGroundingPlane);
            }
        }
    }

    /// <summary>
    /// Adds an outline pretending between the two given points, pretending that the curve is at a ratio between
    /// them.
    /// </summary>
    /// <param name="pts">Pts.</param>
    /// <param name="includeEnds">Include ends.</param>
    /// <param name="start">Start.</param>
    /// <param name="end">End.</param>
    /// <param name="options">Options.</param>
    /// <param name="y">The y coordinate to produce the output pts at.</param>
    public void GetOutline(List<Vector3> pts, IncludeEnds includeEnds, Vector3 start, Vector3 end, int options=(int)OutlineOption.None, float y=0)
    {
        // Offset can go straight from the original method, since it accounts for curvature.
        float offset = RadialOffset(start);

        // But we use outline ratio for the curviness at the start and end.
        float startRatio = ArcRatio(start);
        float endRatio = ArcRatio(end);

        // y is passed as startY and float.MaxValue as endY, so the outline is flat at y.
        GetOutline(pts, includeEnds, offset, options, startRatio, endRatio, y, float.MaxValue);
    }

    /// <summary>
    /// Draws a single line down this curve. For debugging.
    /// </summary>
    /// <param name="offset">The offset radially, based on whether this is straight or curved.</param>
    /// <param name="color">If set, highlight the line.</param>
    /// <param name="duration">If set, duration to draw line.</param>
    /// <param name="transform">Optional transform applied to draw.</param>
    /// <param name="depthTest">Whether to test for depth occlusion or just always draw the line. Use false
    /// to make sure that you see the line.</param>
    public void DebugDraw(float offset = 0, Color? color = null, float duration = 0, Transform transform = null, bool depthTest = false)
    {
        var pts = new List<Vector3>();
        // The outline points are drawn as a chain of consecutive pairs.
        GetOutline(pts, IncludeEnds.Both, offset);

        for (int i = 1; i < pts.Count; i++)
        {
            Utils.DebugDrawLine(pts[i - 1], pts[i], color, duration, transform, depthTest);
        }
    }
}
