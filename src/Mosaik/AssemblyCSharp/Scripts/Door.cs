/*
 * Builds and animates a door that sits in a wall opening. Create turns the type, panel counts,
 * thickness, hinge and swing settings into chains of panel objects cloned from a geometry prefab
 * and scaled to the opening. It caches the settings it last built with and the measured prefab
 * sizes, so later calls only re-pose the existing hierarchy. Open and close requests animate a
 * single value through AnimateValue callbacks: swing types turn the handle first and then move the
 * panels. Requests are mirrored to other players through Photon RPCs, and doors are written and
 * read through ApexFormat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class Door : EmptyOpening
{
    /// <summary>
    /// Closed and open values, in degrees, for swing-type doors; SetAngle applies them as a Y
    /// rotation of the first panel.
    /// </summary>
    private static float closedSwingAngle = 0.0f;
    private static float openSwingAngle = 175.0f;

    /// <summary>
    /// Bifold values in degrees; GetClosedValue and GetOpenValue check for them before the general
    /// swing values.
    /// </summary>
    private static float closedBifoldAngle = 1.0f;
    private static float openBifoldAngle = 75.0f;

    /// <summary>
    /// Slide values are fractions of panelWidth: at 0.8 each sliding panel moves 80% of its width.
    /// </summary>
    private static float closedSlideRatio = 0.0f;
    private static float openSlideRatio = 0.8f;

    /// <summary>
    /// Garage ratio runs from 0 to 1 and drives the interpolation in SetGarageRatio.
    /// </summary>
    private static float closedGarageRatio = 0.0f;
    private static float openGarageRatio = 1.0f;

    /// <summary>
    /// Handle rotation in degrees, applied as a negative Z rotation by SetHandleAngleCB.
    /// </summary>
    private static float minHandleAngle = 0.0f;
    private static float maxHandleAngle = 60.0f;

    private static float handleDownDuration = 0.2f;
    private static float handleUpDuration   = 0.8f;

    /// <summary>
    /// Duration that ApplyAnimationTargetState passes to every panel animation;
    /// ComputeDurationFromAngle also derives its rate from it.
    /// </summary>
    private static float doorDuration = 2.0f;

    /// <summary>
    /// Height of the lower joint point in the garage side profile built by SetGarageRatio.
    /// </summary>
    private static float garageFrontJointHeight = 0.2f;
    /// <summary>
    /// Used by Create whenever lockedThickness is 0.
    /// </summary>
    public static float defaultDoorThickness = 0.05f;
    [HideInInspector] public Type type;
    /// <summary>
    /// Recomputed by Create as the chord width divided by the panel count, or as the height for
    /// garages; SetAngle and the swing-intersection check read it.
    /// </summary>
    [HideInInspector] public float panelWidth = 0.8f;
    
    /// <summary>
    /// lockedThickness is the stored value; doorThickness is derived from it on each Create.
    /// </summary>
    [HideInInspector] public float lockedThickness;
    [HideInInspector] public float doorThickness;

    public bool swingLeft;
    [HideInInspector]
    public bool hingeAtStart = true;
    [HideInInspector]
    public Transform handle;
    [HideInInspector]
    public string geomPrefabPath;

    /// <summary>
    /// Panel counts for the two chains, PanelA (end 0) and PanelB (end 1).
    /// </summary>
    [HideInInspector] public int numPanels1, numPanels2;

    // Set after door is created - used to determine if numPanels is different to trigger create
    Type prevType = Type.Undefined;
    /// <summary>
    /// Each of these starts at a value that cannot match real settings, so the first Create always
    /// rebuilds.
    /// </summary>
    float prevThickness = -1;
    bool prevSwingLeft;
    bool prevHingeAtStart;
    string prevGeomPrefabPath;
    int prevNumPanels1 = -1, prevNumPanels2 = -1;

    // Used to determine size of handle and to calculate panel transforms during runtime
    Vector3 origPanelCentre = Vector3.zero, origPanelDims = Vector3.one;
    /// <summary>
    /// Indexed by child index of a panel's geometry transform; index 0 is the panel mesh itself and
    /// is left at zero.
    /// </summary>
    Vector3[] origPanelChildPos, origPanelChildCentre;

    /// <summary>
    /// Cleared and refilled on every Create, one Panel per built panel.
    /// </summary>
    public PanelCollection panelCollection = new PanelCollection();
    
    public ArchDoorPrototype doorPrototype { get; private set; }

    private bool isAutoOpenEnabled = true;

    // Types
    private enum State { Idle, TurningHandle, MovingDoor }

    // State
    private float currentTrackedAngle;
    /// <summary>
    /// SetHandleAngleCB only chains into the door motion while this is TurningHandle.
    /// </summary>
    private State state;

    private Transform rotationTarget;
    /// <summary>
    /// Holds degrees or a ratio depending on the type; stepped in FixedUpdate and reports through
    /// SetAngleCB.
    /// </summary>
    private AnimateValue angleAnim;
    /// <summary>
    /// Stepped in Update and reports through SetHandleAngleCB.
    /// </summary>
    private AnimateValue handleAnim;

    /// <summary>
    /// Set when an animation starts, not when it finishes.
    /// </summary>
    public bool isOpen { get; private set; }

    public bool isClosed => !isOpen;

    /// <summary>
    /// Open state captured by SetOpenState(true) and checked by SetOpenState(false).
    /// </summary>
    bool prevIsOpen;

    private void Start()
    {
        // Builds the animators at the closed values; SetType runs the same reset.
        Init();
    }

    void Awake()
	{
        // Registers with SceneTrackers; OnDestroy removes the registration.
        SceneTrackers.CreateDoor(this);
    }

    /// <summary>
    /// Returns the unit vector from the opening's end point to its start point when hingeAtStart,
    /// otherwise from start to end.
    /// </summary>
    public Vector3 GetDoorDirection()
    {
        Vector3 start, end;
        opening.GetWorldEndPoints(out start, out end);

        var dir = end - start;
        if (hingeAtStart)
        {
            dir = start - end;
        }
        return dir.normalized;
    }

    /// <summary>
    /// Swing types reuse the swing direction. Garage returns the opening direction turned 90° in
    /// the horizontal plane, (x,z) to (-z,x), mirrored when swingLeft differs from hingeAtStart.
    /// All other types return zero.
    /// </summary>
    public Vector3 GetDoorWallExtendDirection()
    {
        if (type == Type.Single || type == Type.Double)
        {
            return GetDoorSwingDirection();
        }

        if (type == Type.Garage)
        {   
            opening.GetWorldEndPoints(out var startPoint, out var endPoint);

            var dir = endPoint - startPoint;
            dir.Normalize();

            var leftDir = new Vector3(-dir.z, 0, dir.x);

            if (swingLeft != hingeAtStart)
            {
                leftDir = new Vector3(dir.z, 0, -dir.x);
            }

            return leftDir;
        }

        return Vector3.zero;
    }

    /// <summary>
    /// Cross(up, dir) turns dir 90° about Y. For dir (1,0,0) this gives (0,0,-1) when swingLeft and
    /// (0,0,1) otherwise. Non-swing types get zero.
    /// </summary>
    public Vector3 GetDoorSwingDirection()
    {
        if (!(type == Type.Single || type == Type.Double))
        {
            return Vector3.zero;
        }

        var dir = GetDoorDirection();
        dir *= (swingLeft ? 1.0f : -1.0f);

        return Vector3.Cross(Vector3.up, dir);
    }

    /// <summary>
    /// Returns 1 when swingLeft equals hingeAtStart, else 0; used as the wall side index and to
    /// mirror the garage motion.
    /// </summary>
    public int GetSwingSide()
    {
        return swingLeft == hingeAtStart ? 1 : 0;
    }

    public void SetSwingLeft(bool _swingLeft)
    {
        // Returns early on an unchanged value so rooms are only asked to update on a real change.
        if (swingLeft == _swingLeft) return;

        opening.RequestRoomUpdates();

        swingLeft = _swingLeft;
    }

    public void SetSwingSide(int val)
    {
        // Inverse of GetSwingSide: val 1 gives swingLeft = hingeAtStart, and val 0 gives its
        // opposite.
        var left = !(hingeAtStart == (val == 0));
        SetSwingLeft(left);
    }

    public void ToggleSwingSide()
    {
        // The undo entry is recorded before the change. Neither toggle rebuilds geometry: Create
        // notices the change through the prev values when it next runs.
        UndoAction.Add(UndoType.DoorSwingSide, gameObject);
        SetSwingLeft(!swingLeft);
    }

    public void ToggleHingeAtStart()
    {
        UndoAction.Add(UndoType.DoorHinge, gameObject);
        hingeAtStart = !hingeAtStart;
    }
    
    /// <summary>
    /// Draws the swing direction from both end points and from the bounds centre for 50 seconds;
    /// only for single doors.
    /// </summary>
    public void DebugDrawDirection()
    {
        if (type != Type.Single) return;

        float duration = 50.0f;
        var lineLength = 2.0f;

        opening.GetWorldEndPoints(out var startPoint, out var endPoint);

        var normal = GetDoorSwingDirection() * lineLength;

        Debug.DrawRay(startPoint, normal, Color.green, duration);
        Debug.DrawRay(endPoint, normal, Color.red, duration);
        Debug.DrawRay(transform.GetTotalBounds().center, normal, Color.blue, duration);
    }

    public float GetClosedValue()
    {
        // Garage and bifold are tested before IsAngleBased because bifold counts as angle-based
        // but has its own range. Single, Double, Podium and Undefined get the swing values, and
        // sliding types get the slide ratios.
        if (type == Type.Garage)
        {
            return closedGarageRatio;
        }

        if (type == Type.Bifold || type == Type.BifoldCentral)
        {
            return closedBifoldAngle;
        }

        if (IsAngleBased())
        {
            return closedSwingAngle;
        }

        return closedSlideRatio;
    }

    public float GetOpenValue()
    {
        if (type == Type.Garage)
        {
            return openGarageRatio;
        }

        if (type == Type.Bifold || type == Type.BifoldCentral)
        {
            return openBifoldAngle;
        }

        if (IsAngleBased())
        {
            return openSwingAngle;
        }

        return openSlideRatio;
    }

    void Init()
    {
        // Recreates both animators, so any animation in progress and the open flag are reset.
        state = State.Idle;

        angleAnim = new AnimateValue(GetClosedValue(), SetAngleCB);

        isOpen = false;

        handleAnim = new AnimateValue(minHandleAngle, SetHandleAngleCB);
    }

    public void SetType( ArchDoorPrototype type )
    {
        // Keeps the prototype and forwards its type and panel counts.
        doorPrototype = type;
        SetType(type.type, type.panel1Count, type.panel2Count);
    }

    public void SetType(Door.Type doorType, int nPanels1, int nPanels2)
    {
        type = doorType;

        numPanels1 = nPanels1;
        numPanels2 = nPanels2;

        // Single, SlideCavity and Garage are forced to 1+0 panels and Double to 1+1. Other types
        // keep the counts given, so Bifold with 2 and 2 stays 2+2.
        if (type == Type.Single || type == Type.SlideCavity || type == Type.Garage)
        {
            numPanels1 = 1;
            numPanels2 = 0;
        }
        else if (type == Type.Double)
        {
            numPanels1 = 1;
            numPanels2 = 1;
        }

        Init();
    }

    /// <summary>
    /// Makes sure the warning shows once for each run of intersecting results; it is cleared as
    /// soon as a check finds no intersection.
    /// </summary>
    bool didNotify;

    /// <summary>
    /// Builds this door's sweep segments into points and tests them against the points lists that
    /// other doors built on their own last check. A single door gets one diagonal segment between a
    /// point panelWidth along the opening and a point panelWidth out along the swing direction. A
    /// double door gets one segment out from each end.
    /// </summary>
    public void CheckDoorIfPossibleIntersect()
    {
        if (type != Type.Single && type != Type.Double)
        {
            return;
        }

        var doIntersect = false;
        opening.GetWorldEndPoints(out var startPoint, out var endPoint);

        var doorSwingDir       = GetDoorSwingDirection();
        var doorDoorDir        = hingeAtStart ? (startPoint - endPoint).normalized * panelWidth : (endPoint - startPoint).normalized * panelWidth;
        var doorSweepDir       = doorSwingDir * panelWidth;

        points.Clear();

        if (type == Type.Single)
        {
            if (hingeAtStart)
            {
                points.Add(endPoint + doorDoorDir);
                points.Add(startPoint + doorSweepDir);
            }
            else
            {
                points.Add(startPoint + doorDoorDir);
                points.Add(endPoint + doorSweepDir);
            }
        }

        if (type == Type.Double)
        {
            points.Add(startPoint);
            points.Add(startPoint + doorSweepDir);

            points.Add(endPoint);
            points.Add(endPoint + doorSweepDir);
        }

        // The room is found through the wall side the door swings into; with no side, the check
        // ends without touching didNotify.
        var wallSide = opening.wall.GetSide(GetSwingSide());

        if (wallSide == null)
        {
            return;
        }

        var doorsInRoom = wallSide.room.GetAllDoorsInRoom();
        foreach (var otherDoor in doorsInRoom)
        {
            if (otherDoor == this) continue; 

            // Doors whose points list is shorter than their type needs, for example because they
            // have never run the check, are skipped.
            if (otherDoor.type == Type.Single && otherDoor.points.Count >= 2 ||
                otherDoor.type == Type.Double && otherDoor.points.Count >= 4)
            {
                if (type == Type.Single && otherDoor.type == Type.Single)
                {
                    doIntersect = Utils.DoLineSegmentsIntersect(points[0], points[1], otherDoor.points[0], otherDoor.points[1]);
                }

                else if (type == Type.Single && otherDoor.type == Type.Double)
                {
                    var doIntersect1 = Utils.DoLineSegmentsIntersect(points[0], points[1], otherDoor.points[0], otherDoor.points[1]);
                    var doIntersect2 = Utils.DoLineSegmentsIntersect(points[0], points[1], otherDoor.points[2], otherDoor.points[3]);
                    doIntersect = doIntersect1 || doIntersect2;
                }

                else if (type == Type.Double && otherDoor.type == Type.Single)
                {
                    var doIntersect1 = Utils.DoLineSegmentsIntersect(points[0], points[1], otherDoor.points[0], otherDoor.points[1]);
                    var doIntersect2 = Utils.DoLineSegmentsIntersect(points[2], points[3], otherDoor.points[0], otherDoor.points[1]);
                    doIntersect = doIntersect1 || doIntersect2;
                }

                else if (type == Type.Double && otherDoor.type == Type.Double)
                {
                    var doIntersect1 = Utils.DoLineSegmentsIntersect(points[0], points[1], otherDoor.points[0], otherDoor.points[1]);
                    var doIntersect2 = Utils.DoLineSegmentsIntersect(points[2], points[3], otherDoor.points[0], otherDoor.points[1]);
                    var doIntersect3 = Utils.DoLineSegmentsIntersect(points[0], points[1], otherDoor.points[2], otherDoor.points[3]);
                    var doIntersect4 = Utils.DoLineSegmentsIntersect(points[2], points[3], otherDoor.points[2], otherDoor.points[3]);
                    doIntersect = doIntersect1 || doIntersect2 || doIntersect3 || doIntersect4;
                }
            }

            // The loop stops at the first door that intersects, so doIntersect keeps that result.
            if (doIntersect)
            {
                break;
            }
        }

        if (!doIntersect)
        {
            didNotify = false;
            return;
        }

        if (!didNotify)
        {
            Utils.Notify("Possible Door Swing Intersection.");
            didNotify = true;
        }
    }

    public void Create()
    {
        opening.IsValid();

        CameraController.self.InformNewOpening(opening);

        // A lockedThickness of 0 means the default thickness is used.
        doorThickness = lockedThickness;

        if (doorThickness == 0)
        {
            doorThickness = defaultDoorThickness;
        }

        // Taken before any children are destroyed; it later decides whether the current animation
        // pose is reapplied.
        var  alreadyCreated = transform.childCount > 0;

        // A rebuild is needed only when some setting differs from the last build. Otherwise the
        // existing panels are found by name and re-posed.
        bool update = prevType != type ||
                      prevThickness != doorThickness ||
                      prevSwingLeft != swingLeft ||
                      prevHingeAtStart != hingeAtStart ||
                      prevGeomPrefabPath != geomPrefabPath ||
                      prevNumPanels1 != numPanels1 ||
                      prevNumPanels2 != numPanels2;

        if (update)
        {
            // Walks backwards because destroying a child shifts the indices of the ones after it.
            // The wall rim object is kept.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i).gameObject;
                if (child == wallRim) continue;

                child.DestroyMeshes(false);
                DestroyImmediate(child);
            }

            prevType = type;
            prevThickness = doorThickness;
            prevSwingLeft = swingLeft;
            prevHingeAtStart = hingeAtStart;
            prevGeomPrefabPath = geomPrefabPath;
            prevNumPanels1 = numPanels1;
            prevNumPanels2 = numPanels2;
        }

        // True when hingeAtStart equals swingLeft, inverted for garages. It picks the wall
        // alignment, the panel offsets and the collider mirroring.
        onPositiveSide = hingeAtStart == swingLeft;

        if (type == Type.Garage)
        {
            onPositiveSide = !onPositiveSide;
        }

        GameObject geomPrefab = null;

        // The prefab is only resolved on a rebuild. When it fails to load, the default prefab is
        // used and its path is recorded under "Doors/".
        if (update)
        {
            if (!string.IsNullOrEmpty(geomPrefabPath))
            {
                geomPrefab = Resources.Load(geomPrefabPath) as GameObject;
            }

            if (geomPrefab == null)
            {
                geomPrefab = ReadIFC.self.doorGeomPrefab;
                geomPrefabPath = "Doors/" + geomPrefab.name;
            }
        }

        var totalChordWidth = ChordWidth();
        var totalDim = new Vector3(totalChordWidth, GetHeight(), doorThickness);
        // Per-panel size: a 1.6 chord across 2 panels gives 0.8 in x, with the height in y and the
        // thickness in z.
        totalDim.x /= GetNumPanels();
        panelWidth = totalDim.x;

        if (type == Type.Garage)
        {
            panelWidth = totalDim.y;
        }

        var  pos        = Vector3.zero;
        string geomName = gameObject.name + " Geom";

        panelCollection.ClearPanels();

        // End 0 builds the PanelA chain and end 1 the PanelB chain. posRight flips for the second
        // end, and each new panel becomes the child of the one before it, so rotating a panel
        // carries every later panel with it.
        for (int whichEnd = 0; whichEnd < 2; whichEnd++)
        {
            var panelNum = whichEnd == 0 ? numPanels1 : numPanels2;
            var posRight = hingeAtStart;

            if (whichEnd == 1)
            {
                posRight = !posRight;
            }

            var parentTransform = transform;
            var forward         = onPositiveSide;

            for (int whichPanel = 0; whichPanel < panelNum; whichPanel++)
            {
                string    name = GetPanelNamePrefix(whichEnd) + (whichPanel + 1);

                Transform panelTransform;
                Transform geomTransform;

                if (update)
                {
                    var panel = Instantiate(ReadIFC.self.doorPanelPrefab);
                    panel.name = GetPanelNamePrefix(whichEnd) + (whichPanel + 1);
                    panelTransform = panel.transform;
                    var geom = Instantiate( geomPrefab, panelTransform, false);
                    geom.name = geomName;
                    geomTransform = geom.transform;
                }
                else
                {
                    // When reusing, a missing panel, geometry or Panel component stops that chain,
                    // leaving it partly posed.
                    panelTransform = parentTransform.Find(name);
                    if (panelTransform == null) break;
                    geomTransform = panelTransform.Find(geomName);
                    if (geomTransform == null) break;
                }

                geomTransform.localPosition = Vector3.zero;

                // The first child of the geometry is the panel mesh; later children are fittings
                // such as the handle.
                var geomObj  = geomTransform.GetChild(0).gameObject;
                Panel panelScr;

                if (update)
                {
                    panelScr = geomObj.AddComponent<Panel>();
                }
                else
                {
                    panelScr = geomObj.GetComponent<Panel>();
                    if (panelScr == null) break;
                }

                // Flipped whenever posRight differs from (forward and not sliding).
                panelScr.doFlip = (posRight == (forward && !IsSliding())) == false;

                panelCollection.Add(panelScr);

                var handleTransform = geomTransform.Find("Handle");

                // On a rebuild, every panel except the last in its chain, and every garage panel,
                // loses all geometry children but the mesh, so only one end panel keeps a handle.
                if (update)
                {
                    // Only the last panel should have a handle.

                    if (whichPanel < panelNum - 1 || type == Type.Garage)
                    {
                        for (int i = geomTransform.childCount - 1; i >= 1; i--)
                        {
                            var child = geomTransform.GetChild(i).gameObject;

                            child.DestroyMaterials(true);

                            DestroyImmediate(child);
                        }
                        handleTransform = null;
                    }

                    if (handleTransform != null)
                    {
                        handle = handleTransform;
                    }

                    // The bounds are divided by the mesh's own scale to get unscaled sizes. These
                    // cached sizes are overwritten by each built panel and reused by later Create
                    // calls that do not rebuild.
                    Utils.GetBBox(geomObj, out var panelMin, out var panelMax);

                    var geomScale = geomObj.transform.localScale;

                    origPanelCentre = (panelMin + panelMax) / 2.0f;
                    origPanelDims   = panelMax - panelMin;

                    origPanelDims.x /= geomScale.x;
                    origPanelDims.y /= geomScale.y;
                    origPanelDims.z /= geomScale.z;

                    panelTransform.SetParent(parentTransform, false);

                    // Each fitting's position and mesh centre are stored so it can later be moved
                    // with the panel without being stretched.
                    origPanelChildPos = new Vector3[geomTransform.childCount];
                    origPanelChildCentre = new Vector3[geomTransform.childCount];

                    origPanelChildPos[0] = Vector3.zero;
                    origPanelChildCentre[0] = Vector3.zero;

                    for (int i = 1; i < geomTransform.childCount; i++)
                    {
                        var child = geomTransform.GetChild(i);
                        origPanelChildPos[i] = child.localPosition;

                        if (child == handleTransform)
                        {
                            origPanelChildCentre[i] = Vector3.zero;
                        }
                        else
                        {
                            var b = child.gameObject.GetMeshBounds();
                            origPanelChildCentre[i] = b.center;
                        }
                    }
                }

                // Pivot offset inside the parent. The first PanelA sits at the origin and the
                // first PanelB at the far end of the chord, negated when posRight. Each later
                // panel is one panel width along x and one thickness along z from its parent, and
                // the z sign follows onPositiveSide for sliding types and forward otherwise.
                pos = Vector3.zero;

                if (whichPanel > 0)
                {
                    pos.x = totalDim.x;

                    if (posRight == false)
                    {
                        pos.x = -pos.x;
                    }

                    pos.z = totalDim.z;

                    if (IsSliding())
                    {
                        if (onPositiveSide)
                        {
                            pos.z = -pos.z;
                        }
                    }
                    else
                    {
                        if (forward == false)
                        {
                            pos.z = -pos.z;
                        }
                    }
                }
                else
                {
                    if (IsSliding() && onPositiveSide)
                    {
                        pos.z = -totalDim.z;
                    }

                    if (whichEnd > 0)
                    {
                        pos.x = totalChordWidth;

                        if (posRight)
                        {
                            pos.x = -pos.x;
                        }
                    }
                }

                panelTransform.localPosition = pos;
                // Nesting happens here: the next panel in this chain is parented to this one.
                parentTransform = panelTransform;

                var scale = Vector3.zero;

                // Per-axis stretch from the prefab to the target, for example an original 0.9 wide
                // fitted to 0.8 gives 0.889.
                scale.x = totalDim.x / origPanelDims.x;
                scale.y = totalDim.y / origPanelDims.y;
                scale.z = totalDim.z / origPanelDims.z;

                // Places the geometry so that a corner, not the centre, sits at the pivot: half
                // sizes with signs from posRight and forward, minus the scaled prefab centre. Only
                // the first PanelA panel also corrects the x centre.
                pos = totalDim / 2;

                if (posRight == false)
                {
                    pos.x = -pos.x;
                }

                if (forward && !IsSliding())
                {
                    pos.z = -pos.z;
                }

                if (whichEnd == 0 && whichPanel == 0)
                {
                    pos.x -= origPanelCentre.x * scale.x;
                }

                pos.y -= origPanelCentre.y * scale.y;
                pos.z -= origPanelCentre.z * scale.z;

                geomTransform.localPosition = pos;

                if (posRight)
                {
                    // Geometry on a right-hand pivot is turned 180° about Y to mirror it.
                    geomTransform.localEulerAngles = new Vector3(0, 180, 0);
                }

                // Width and height are scaled on the mesh and thickness on the geometry transform,
                // so fittings under the geometry only pick up the z stretch.
                var panelScale = geomObj.transform.localScale;

                panelScale.x = scale.x;
                panelScale.y = scale.y;

                geomObj.transform.localScale = panelScale;

                geomTransform.localScale = new Vector3(1, 1, scale.z);

                for (int i = 1; i < geomTransform.childCount; i++)
                {
                    var child = geomTransform.GetChild(i);
                    var c2    = origPanelChildCentre[i];
                    pos = origPanelChildPos[i];

                    // Moves each fitting's centre with the panel scale but keeps the fitting's
                    // size: for x 0.4, centre 0.05 and scale 0.9, (0.45 × 0.9) − 0.05 gives 0.355.
                    pos.x = (pos.x + c2.x) * scale.x - c2.x;
                    pos.y = (pos.y + c2.y) * scale.y - c2.y;
                    pos.z = (pos.z + c2.z) * scale.z - c2.z;

                    child.localPosition = pos;
                }

                // Alternates per panel so that successive bifold leaves face opposite ways.
                forward = !forward;
            }
        }

        var wallAlign = WallAlign.ForwardSide;
        var alignmentShift = 0.0f;

        // SlideCavity and BifoldCentral are centred in the wall and shifted half a thickness
        // toward the swing side. Other types sit on the forward face, or on the backward face when
        // onPositiveSide.
        if (type == Type.SlideCavity || type == Type.BifoldCentral)
        {
            wallAlign = WallAlign.Centre;
            
            if (onPositiveSide)
            {
                alignmentShift = doorThickness / 2.0f;
            }
            else
            {
                alignmentShift = -doorThickness / 2.0f;
            }
        }
        else if (onPositiveSide)
        {
            wallAlign = WallAlign.BackwardSide;
        }

        opening.PutWindowOrDoorInOpening(wallAlign, alignmentShift);

        // A rebuilt hierarchy starts at rest, so the current animation values are pushed back onto
        // it.
        if (alreadyCreated)
        {
            ApplyCurrentAngles();
        }

        var boxCollider = gameObject.GetComponent<BoxCollider>();
        // A 0.2-high box at floor level spanning the chord and the door thickness. Its x centre
        // flips when the hinge is at the end, and its z centre is mirrored when onPositiveSide.
        boxCollider.size = new Vector3(totalChordWidth, 0.2f, totalDim.z);
        boxCollider.center = new Vector3(totalChordWidth / 2, 0.1f, totalDim.z / 2 + alignmentShift);

        if (hingeAtStart == false)
        {
            boxCollider.center = new Vector3(-totalChordWidth / 2, 0.1f, totalDim.z / 2 + alignmentShift);
        }

        if (onPositiveSide)
        {
            boxCollider.center = new Vector3(boxCollider.center.x, boxCollider.center.y, -boxCollider.center.z);
        }

        // A kinematic, gravity-free body lets the collider move with the transform instead of with
        // the physics simulation.
        var body = gameObject.GetComponent<Rigidbody>();

        if (!body)
        {
            body = gameObject.AddComponent<Rigidbody>();
        }

        body.isKinematic = true;
        body.useGravity = false;

        // The panel collection, material and intersection check run last because they depend on
        // the rebuilt panels and the new panelWidth.
        panelCollection.DoorData = this;
        panelCollection.SetupPanels(transform);
 
        ApplyMaterial();

        CheckDoorIfPossibleIntersect();
    }

    public static string GetPanelNamePrefix(int whichEnd)
    {
        return whichEnd == 0 ? "PanelA" : "PanelB";
    }

    /// <summary>
    /// Walks the nested chain: PanelA1 is a child of the door, PanelA2 a child of PanelA1, and so
    /// on. A panelNumber of 0 returns the door transform itself.
    /// </summary>
    public Transform GetPanelTransform(int whichEnd, int panelNumber)
    {
        var name = GetPanelNamePrefix(whichEnd);

        var parentTransform = transform;

        for (int i = 1; i <= panelNumber; i++)
        {
            parentTransform = parentTransform.Find(name + i);

            if (parentTransform == null) return null;
        }

        return parentTransform;
    }

    /// <summary>
    /// The geometry is the panel's first child, created before any later panel is parented under
    /// it, and the mesh is the geometry's first child.
    /// </summary>
    public GameObject GetPanelGeom(int whichEnd, int panelNumber)
    {
        var panelTransform = GetPanelTransform(whichEnd, panelNumber);

        if (panelTransform == null)
        {
            return null;
        }

        var geomTransform = panelTransform.transform.GetChild(0);

        if (geomTransform == null)
        {
            return null;
        }

        return geomTransform.GetChild(0).gameObject;
    }

    public bool IsPanelGeom(GameObject obj)
    {
        // Requires the "Door" tag, then scans both chains until the first missing panel.
        if (obj == null || obj.CompareTag("Door") == false) return false;

        for (int h = 0; h < 2; h++)
        {
            for (int i = 1;; i++)
            {
                var geomObj = GetPanelGeom(h, i);
                if (geomObj == null) break;

                if (geomObj == obj)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public void ApplyMaterial(MaterialReference matRef = null)
    {
        // Defaults to the opening's panel material slot; with no slot, nothing is changed.
        if (matRef == null)
        {
            matRef = GetMaterialRef();
        }

        if (matRef == null) return;

        for (int i = 0; i < 2; i++)
        {
            for (int j = 1;; j++)
            {
                var geomObj = GetPanelGeom(i, j);

                if (geomObj == null)
                {
                    break;
                }

                matRef.ApplyMaterial(geomObj);
            }
        }
    }

    public MaterialReference GetMaterialRef()
    {
        return opening.GetMaterialRef(Opening.MaterialIndex.Panel);
    }

    public Material GetMaterial()
    {
        var matRef = GetMaterialRef();
        return matRef.GetMaterial();
    }

    public void SetMaterial(MaterialReference matRef)
    {
        // Copies the given reference into the opening's own panel reference and applies that to
        // every panel mesh.
        if (matRef == null) return;

        var matRef2 = GetMaterialRef();
        if (matRef2 == null) return;

        matRef2.Set(matRef);
        ApplyMaterial(matRef2);
    }

    public void SetMaterial(Material material)
    {
        if (material == null) return;

        var matRef = GetMaterialRef();
        if (matRef == null) return;

        matRef.Set(material);
        SetMaterial(matRef);
    }

    public bool IsSameGeomPrefabPath(string otherGeomPrefabPath)
    {
        return geomPrefabPath == otherGeomPrefabPath;
    }

    public void ChangeDoorStyle(string newGeomPrefabPath)
    {
        // Only a changed path calls Create, and Create then rebuilds because the path no longer
        // matches the cached one.
        if (IsSameGeomPrefabPath(newGeomPrefabPath))
        {
            return;
        }

        geomPrefabPath = newGeomPrefabPath;
        Create();
    }

    public void SetTargetHandleAngle(float angle, float duration)
    {
        // The state only changes when the animator accepts the new target.
        if (handleAnim.SetTarget(angle, duration))
        {
            state = State.TurningHandle;
        }        
    }

    void ApplyAnimationTargetState(bool _isOpen, float targetAngle, float duration)
    {
        // The open flag and the panel collection are updated before the motion starts.
        isOpen = _isOpen;

        if (_isOpen)
        {
            panelCollection.Open();
        }
        else
        {
            panelCollection.Close();
        }

        SetTargetAngle(targetAngle, doorDuration);
    }

    /// <summary>
    /// Runs locally first, then asks other clients to run SendOpen when connected and the object
    /// has a PhotonView.
    /// </summary>
    public void Open()
    {
        SendOpen();

        if (Multiplayer.isConnected)
        {
            var pv = gameObject.GetComponent<PhotonView>();

            if (pv != null)
            {
                pv.RPC("SendOpen", PhotonTargets.Others);
                Debug.Log("PUN RPC was called on door " + gameObject.name);
            }   
        }
    }

    public void Close()
    {
        SendClose();

        if (Multiplayer.isConnected)
        {
            var pv = gameObject.GetComponent<PhotonView>();

            if (pv != null)
            {
                pv.RPC("SendClose", PhotonTargets.Others);
                Debug.Log("PUN RPC was called on door " + gameObject.name);
            }   
        }
    }

    public void OpenOrClose()
    {
        bool sendOpen = false;

        // Closing also switches auto-open back on, and that setter broadcasts as well.
        if (isOpen)
        {
            Close();
            AutoOpenEnabled = true;
            sendOpen = false;
        }
        else
        {
            Open();
            sendOpen = true;
        }

        if (Multiplayer.isConnected)
        {
            var pv = gameObject.GetComponent<PhotonView>();

            if (pv != null)
            {
                if (sendOpen)
                {
                    pv.RPC("SendOpen", PhotonTargets.Others);
                }
                else
                {
                    pv.RPC("SendClose", PhotonTargets.Others);
                }
                
                Debug.Log("PUN RPC was called on door " + gameObject.name);
            }   
        }
    }

    [PunRPC]
    public void SendOpen()
    {
        panelCollection.Reset();


        var targetAngle = GetOpenValue();

        if (angleAnim.mCurrentValue == targetAngle)
        {
            return;
        }

        if (IsAngleBased())
        {
            if (angleAnim.mCurrentValue == GetClosedValue())
            {
                SetTargetHandleAngle(maxHandleAngle, handleDownDuration);
                return;
            }

            SetTargetHandleAngle(minHandleAngle, handleUpDuration);

            var duration = ComputeDurationFromAngle(GetOpenValue());

            ApplyAnimationTargetState(true, targetAngle, duration);
        }
        else
        {
            ApplyAnimationTargetState(true, targetAngle, doorDuration);
        }
    }

    [PunRPC]
    public void SendClose()
    {
        panelCollection.Reset();

        var targetAngle = GetClosedValue();

        if (angleAnim.mCurrentValue != targetAngle)
        {
            ApplyAnimationTargetState(false, targetAngle, doorDuration);
        }
    }

    [PunRPC]
    public bool AutoOpenEnabled
    {
        get
        {
            return isAutoOpenEnabled;
        }
        // The setter broadcasts; the receiving SendAutoOpenEnabled only sets the field, so clients
        // do not echo the change back.
        set
        {
            isAutoOpenEnabled = value;

            if (Multiplayer.isConnected)
            {
                var pv = gameObject.GetComponent<PhotonView>();

                if (pv != null)
                {
                    pv.RPC("SendAutoOpenEnabled", PhotonTargets.Others, value);
                    Debug.Log("PUN RPC was called on door " + gameObject.name);
                }   
            }
        }
    }

    [PunRPC]
    public void SendAutoOpenEnabled(bool val)
    {
        isAutoOpenEnabled = val;
    }

    bool IsAngleBased()
    {
        // True for Single, Double, Bifold, BifoldCentral, Podium and Undefined.
        return type != Type.Slide && type != Type.SlideCavity && type != Type.Garage;
    }

    bool IsSliding()
    {
        return type == Type.Slide || type == Type.SlideCavity;
    }

    public bool IsSideSymmetric()
    {
        return type == Type.SlideCavity;
    }

    public bool IsEndSymmetric()
    {
        // The two ends mirror each other for Double and Garage, and for bifold and sliding types
        // when both chains hold the same number of panels.
        return type == Type.Double || type == Type.Garage || 
            ((type == Type.Bifold || type == Type.BifoldCentral || type == Type.Slide) && numPanels1 == numPanels2);
    }

    private void ApplyCurrentAngles()
    {
        // finished is false so reapplying a pose does not trigger the finished-state handling.
        SetAngleCB(angleAnim.mCurrentValue, false);
        SetHandleAngleCB(handleAnim.mCurrentValue, false);
    }

    private float ComputeDurationFromAngle(float targetAngle)
    {
        // The rate is fixed at 75 / 2 = 37.5 degrees per second, so 175° gives about 4.67 seconds.
        var degPerSecond = openBifoldAngle / doorDuration;
        return Mathf.Abs(targetAngle) / degPerSecond;
    }

    private void HandleAngleOnCollision(float angle)
    {
        // Stops the door where the collision happened. If it was closing, it opens again.
        if (angleAnim != null)
        {
            angleAnim.mTargetValue = angle;
            angleAnim.Cancel();

            panelCollection.DoFinishedState();

            if (isClosed)
            {
                Open();
            }
        }
    }

    public void SetOpenState(bool open)
    {
        // SetOpenState(false) snaps to 0 unless the door was open when SetOpenState(true) last
        // ran, in which case it snaps open instead. SetOpenState(true) records the current state
        // and snaps to the open value.
        if (!open)
        {
            if (prevIsOpen)
            {
                SetOpenState(true);
                return;
            }

            SetAngleCB(0, true);
        }
        else
        {
            prevIsOpen = isOpen;
            SetAngleCB(GetOpenValue(), true);
        }
    }

    public void SetAngleCB(float angle, bool finished)
    {
        // Callback from angleAnim. On finish, the panels get their finished state and, when
        // closed, are reset.
        if (finished)
        {
            panelCollection.DoFinishedState();

            if (isClosed)
            {
                panelCollection.Reset();
            }

        }

        // currentTrackedAngle only records values that were actually applied; SetTargetAngle
        // restarts from it. On a collision the value is not applied.
        if (!panelCollection.HasCollision)
        {
            currentTrackedAngle = angle;
        }
        else
        {
            HandleAngleOnCollision(angle);
            return;
        }

        SetAngle(angle);
    }

    /// <summary>
    /// Poses every panel for one animation value. The value is negated for the PanelB end and again
    /// when swingLeft. Garage panels get the raw ratio. Sliding types shift along x, and swing or
    /// bifold types rotate about Y.
    /// </summary>
    public void SetAngle(float angle)
    {
        string prefix;
        var  startAngle = angle;

        Vector3 pos;

        for (int h = 0; h < 2; h++)
        {
            prefix = GetPanelNamePrefix(h);

            if (h == 0)
            {
                angle = startAngle;
            }
            else
            {
                angle = -startAngle;
            }

            if (swingLeft)
            {
                angle = -angle;
            }

            var parentTransform = transform;

            for (int i = 1;; i++)
            {
                parentTransform = parentTransform.Find(prefix + i);

                if (parentTransform == null)
                {
                    break;
                }

                if (type == Type.Garage)
                {
                    SetGarageRatio(parentTransform, startAngle);
                }
                else if (IsSliding() == false)
                {
                    // Rotations are local and nest, so after the first panel the angle is doubled
                    // and its sign flips at each panel. At 75°, the local angles are 75, −150 and
                    // 150, which gives world angles of 75, −75 and 75.
                    parentTransform.localEulerAngles = new Vector3(0, angle, 0);

                    if (i == 1)
                    {
                        if (type == Type.BifoldCentral)
                        {
                            pos = parentTransform.localPosition;
                            // The first BifoldCentral panel moves out by half a panel width times
                            // sin(angle): 0.4 at 90° for a 0.8 panel.
                            pos.z = panelWidth / 2 * Mathf.Sin(startAngle.DegToRad());
                            if (hingeAtStart == swingLeft)
                            {
                                pos.z = -pos.z;
                            }

                            parentTransform.localPosition = pos;
                        }

                        angle *= 2;
                    }

                    angle = -angle;
                }
                else if (i > 1 || type == Type.SlideCavity)
                {
                    pos = parentTransform.localPosition;

                    pos.x = i == 1 ? 0 : panelWidth;

                    if (hingeAtStart == (h == 1))
                    {
                        pos.x = -pos.x;
                    }

                    if (hingeAtStart == swingLeft)
                    {
                        pos.x += angle * panelWidth;
                    }
                    else
                    {
                        pos.x -= angle * panelWidth;
                    }


                    parentTransform.localPosition = pos;
                }
            }
        }
    }

    /// <summary>
    /// Works in a 2D side profile where x is depth and y is height. The panel of length L = top −
    /// joint height swings so that its horizontal reach is ratio × L. asin(ratio) gives the tilt,
    /// for example 30° at 0.5 and 90° at 1. Max and Min keep float error out of Sqrt and Asin. The
    /// 2D x becomes local z.
    /// </summary>
    void SetGarageRatio(Transform trans, float ratio)
    {
        var halfDoorThickness = doorThickness / 2;
        var height            = GetHeight();

        var a = new Vector2(halfDoorThickness, garageFrontJointHeight);
        var d = new Vector2(halfDoorThickness, height - halfDoorThickness);

        var panelAngleLengthFull = d.y - a.y;
        var b = d;

        b.x += panelAngleLengthFull;

        var c = Vector2.Lerp(d, b, ratio);

        var panelAngleLengthHor = panelAngleLengthFull * ratio;
        var panelAngleLengthVer = Mathf.Sqrt(Mathf.Max(panelAngleLengthFull * panelAngleLengthFull - panelAngleLengthHor * panelAngleLengthHor, 0));

        // With a height of 2.1 and thickness 0.05, L is 1.875. At ratio 0.5 the vertical part is
        // 1.624, so f sits at 2.075 − 1.624 ≈ 0.451.
        panelAngleLengthVer = height - halfDoorThickness - panelAngleLengthVer;

        var f = new Vector2(halfDoorThickness, panelAngleLengthVer);

        var normal = (c - f) / panelAngleLengthFull;
        var oppositeNormal = Utils.CounterClock90(normal);

        var translation2D = f - garageFrontJointHeight * normal + halfDoorThickness * oppositeNormal;
        var angle = Utils.RadToDeg(Mathf.Asin(Mathf.Min(panelAngleLengthHor / panelAngleLengthFull, 1f)));

        // Swing side 0 mirrors the depth and the tilt.
        if (GetSwingSide() == 0)
        {
            translation2D.x = -translation2D.x;
            angle           = -angle;
        }

        var translation = new Vector3(0, translation2D.y, translation2D.x);

        trans.localPosition    = translation;
        trans.localEulerAngles = new Vector3(angle, 0, 0);
    }

    void SetHandleAngleCB(float angle, bool finished)
    {
        if (handle != null)
        {
            handle.localEulerAngles = new Vector3(0, 0, -angle);
        }

        // After the handle goes down, this starts it back up and then drives the door open from 0.
        // The door target is set last, so the state ends as MovingDoor and the handle's return
        // does not restart the door.
        if (finished && state == State.TurningHandle)
        {
            SetTargetHandleAngle(minHandleAngle, handleUpDuration);

            angleAnim.UpdateCurrentValue(0.0f);

            var duration = ComputeDurationFromAngle(GetOpenValue());
            
            ApplyAnimationTargetState(true, GetOpenValue(), duration);
        }
    }

    public bool DrawInOppositeDirection()
    {
        // True when onPositiveSide differs from swingLeft.
        return (!onPositiveSide && swingLeft || onPositiveSide && !swingLeft);
    }

    void SetTargetAngle(float angle, float duration)
    {
        // The animator is moved back to the last value actually applied, because a collision may
        // have stopped the panels short of the animator's own value.
        angleAnim.Cancel();

        angleAnim.UpdateCurrentValue(currentTrackedAngle);

        if (angleAnim.SetTarget(angle, duration))
        {
            state = State.MovingDoor;
        }
    }

    public int GetNumPanels()
    {           
        return numPanels1 + numPanels2;
    }

    public bool IsTwoWaySliding()
    {
        // True whenever the second chain has panels, whatever the type.
        if (numPanels2 > 0)
        {
            return true;
        }
        return false;
    }

    void Update()
    {
        // The handle steps every frame, while the panels step on the physics step so they move
        // together with their colliders.
        handleAnim.Update();
    }

    void FixedUpdate()
    {
        angleAnim.Update();
    }

    public float GetHeight()
    {
        return opening.Height();
    }

    void OnDestroy()
    {
        gameObject.DestroyHierarchyMaterials();
       SceneTrackers.DestroyDoor(this);
    }

    public void Write(ApexFormat io, short flags = ApexFormat.isCreating)
    {   
        if (opening == null)
        {
            Utils.LogError("Door.Write(): null opening");
            return;
        }

        io.WriteObjectHeader( Token.Door, flags, gameObject );
        opening.Write(io);
        io.WriteInt(numPanels1);
        io.WriteInt(numPanels2);
        io.WriteFloat(lockedThickness);
        io.WriteBool(swingLeft);
        io.WriteBool(hingeAtStart);
        io.WriteInt((int)type);
        io.WriteString(geomPrefabPath);
    }

    public static GameObject Read(ApexFormat io, short flags = ApexFormat.isCreating)
    {
        if (flags.HasBit(ApexFormat.isCreating) && io.wall == null)
        {
            Utils.LogError("Door.Read(): not called within a Token.CurrentWall group");
        }

        var gameObject = io.ReadObjectHeader( flags, out var name, out var netId );

        if (flags.HasBit(ApexFormat.isCreating) && io.wall != null)
        {
            var parent = io.wall.transform;
            gameObject = Multiplayer.Instantiate(ReadIFC.self.doorRootPrefab, name, parent);
            Multiplayer.SetNetId(gameObject, netId);
        }
        
        Door door = null;

        if (gameObject != null)
        {
            door = gameObject.GetComponent<Door>();
        }

        if (door == null)
        {
            return null;
        }

        Opening.Read(io, flags, door);

        door.numPanels1 = io.ReadInt("numPanels1");
        door.numPanels2 = io.ReadInt("numPanels2");
        door.lockedThickness = io.ReadFloat("lockedThickness");
        door.swingLeft = io.ReadBool("swingLeft");
        door.hingeAtStart = io.ReadBool("hingeAtStart");
        // SetType runs before the style is applied so that its panel-count overrides are in place
        // before ChangeDoorStyle builds the door.
        door.SetType((Type)io.ReadInt("type"), door.numPanels1, door.numPanels2);
        door.ChangeDoorStyle(io.ReadString("style"));

        // Openings read with reversed distances are flipped.
        if (door.opening.endDist < door.opening.startDist)
        {
            door.opening.Flip();
        }

        return gameObject;
    }

    void OnDrawGizmos()
    {
        if (opening != null)
        {
            opening.GetWorldEndPoints(out var a, out var b);
            var centre = opening.GetCenter();
            var dir = (b - a).normalized;

            dir = new Vector3(dir.z, 0, -dir.x);

            var normal = dir * 2.0f + centre;
            normal.y = centre.y;

            Gizmos.color = Color.red;
            Gizmos.DrawLine(centre, normal);
        }
    }

    /// <summary>
    /// Write stores these as integers, so the numeric values must stay stable. The aliases share
    /// the values of the names they mirror.
    /// </summary>
    public enum Type
    {
        Undefined = -1,
        Single = 0,
        Double,
        Bifold,
        BifoldCentral,
        Slide,
        SlideCavity,
        Garage,
        Podium,
        Count,
        // other names of the types above
        Door = Single,
        Swing = Single,
        DoubleDoor = Double
    }


    /// <summary>
    /// Segments from the last CheckDoorIfPossibleIntersect call; other doors in the room read them.
    /// </summary>
    private List<Vector3> points = new List<Vector3>();

    [HideInInspector]
    public bool onPositiveSide;

    [HideInInspector]
    public Door copiedFrom = null;
}
