/*
 * Manages the box collider of one door or window panel so that its swing can be tested for
 * overlaps. Awake records the collider's default center and size and the renderer's size.
 * SetPanelInfo then links the panel to its door, its wall and the nearest wall side.
 * SetupForOpeningState or SetupForClosingState shrinks and shifts the collider and makes it a
 * trigger, and OnTriggerEnter latches HasCollision on the first relevant hit. ResetForNewCollision
 * or ResetForFinishedState puts the captured defaults back.
 */
using UnityEngine;

public class Panel : MonoBehaviour
{
    const string CLOSE_STATE = "CLOSE", OPEN_STATE = "OPEN", NONE_STATE = "NONE";
    /// <summary>
    /// Gap added beyond the mesh depth when the collider center is pushed out along Z; see
    /// OffsetZPos.
    /// </summary>
    const float Z_OFFSET = 0.0025f;
    /// <summary>
    /// Depth the collider is flattened to while a swing is being tested, replacing the default Z
    /// size.
    /// </summary>
    const float Z_SIZE_TARGET = 0.025f;
    const float X_SIZE_MULTIPLIER = 0.7f; //Because X should be thinner so that we can input Doors and Windows direclty next to eachother
    const float Y_SIZE_MULTIPLIER = 0.9f; //because Y should be shorter so that we can have winows that stick out of the floor (move them up)

    //Offet direction on the Z so staggered  doors don't collide when closing - each panel can be offset in the positive or negative Z direction
    float zCenterOffsetDirection;

    /// <summary>
    /// Captured once in Awake, and every reset restores the collider from them, so they must be
    /// read before any setup call changes the collider.
    /// </summary>
    private Vector3 xyzSizeDefault;
    private Vector3 xyzCenterDefault;
    private Vector3 xyzExtentDefault;
    private Vector3 xyzMeshSizeDefault;

    public Door parentDoor = null;
    private Wall parentWall = null;
    /// <summary>
    /// The wall side whose mesh center lies nearest the parent wall's position; OnTriggerEnter
    /// ignores hits on it.
    /// </summary>
    private GameObject knownWallside = null;
    public bool doFlip;

    private BoxCollider _panelCollider;
    private Renderer _panelRenderer;

    void Awake()
    {
        xyzCenterDefault = PanelCollider.center;
        xyzSizeDefault = PanelCollider.size;
        xyzMeshSizeDefault = PanelRenderer.bounds.size;
    }

    private void Update()
    {
       
    }

    #region Helpers
    private Renderer PanelRenderer
    {
        get
        {
            _panelRenderer = _panelRenderer != null ? _panelRenderer : GetComponent<Renderer>();
            return _panelRenderer;
        }
    }

    private BoxCollider PanelCollider
    {
        get
        {
            _panelCollider = _panelCollider != null ? _panelCollider : GetComponent<BoxCollider>();
            return _panelCollider;
        }
    }

    /// <summary>
    /// moving + distance to apply to X and Y
    /// </summary>
    private Vector2 XYOffset
    {
        // Only constants go in, so the result is always about (0.075, 0.04): 0.15 * 0.5 for X and
        // 0.050000012 * 0.8 for Y.
        get
        {
            float offsetX = 15f / 100f;
            float offsetY = 0.050000012f;

            offsetX = Mathf.Abs(offsetX) * 0.5f;
            offsetY =  Mathf.Abs(offsetY) * 0.8f;

            Vector2 xy = Vector2.zero;
            xy.x = offsetX;
            xy.y = offsetY;

            return xy;
        }
    }

    private bool CanOffsetCollider
    {
        get
        {
            // Sliding, sliding-cavity and garage doors keep their default collider and skip the
            // wall and window hit checks. This reads parentDoor, so SetPanelInfo must have
            // supplied a door first.
            return parentDoor.type != Door.Type.Slide && parentDoor.type != Door.Type.SlideCavity && parentDoor.type != Door.Type.Garage;
        }
    }

    /// <summary>
    /// We only need to shrink the walls on a few WALLED doors, otherwise
    /// we will get collision even on DEFAULT size
    /// </summary>
    private bool IsWallCollidable {
        get
        {
            return CanOffsetCollider;
        }
    }

    private bool IsWindowCollidable
    {
        get
        {
            return CanOffsetCollider;
        }
    }
    #endregion

    public void SetPanelInfo(Door door)
    {
        // A null argument keeps the current door, so the call can refresh the wall links of a door
        // that is already assigned.
        parentDoor = door != null ? door : parentDoor;

        if (parentDoor == null) return;

        //Find our parent wall
        parentWall = parentDoor.opening.wall;
        if (parentWall == null)
            Debug.LogWarning("Panel.SetPanelInfo: can't find parent wall for " + parentDoor.opening.description);

        // Runs after parentWall is set; with no wall, the known side stays null.
        FindKnownWallside();
    }

    static public float GetDefaultPanelThickness()
    {
        return Door.defaultDoorThickness * CameraController.self.w2dScaleFactor;
    }

    public float GetPanelThickness()
    {
        return parentDoor.doorThickness * CameraController.self.w2dScaleFactor;
    }

    //Return the world coords of our panel. Depend on the panel flip (doFlip)
    public void GetWorldEndPoints(out Vector3 startPt, out Vector3 endPt, out Vector3 hingePt)
    {
        // ROTATION_Hinge -> POSITION_Hinge -> PANEL(WALL PANEL)
        Transform panelXform = transform.parent;
        // Expects the hierarchy hinge -> position parent -> panel, so the hinge point is the
        // position of the panel's grandparent.
        Transform hingeXform = panelXform.parent;

        hingePt = hingeXform.position;
        startPt = hingePt;

        float thickness = parentDoor.doorThickness;
        // doFlip picks which face the start point sits on, half the door thickness from the hinge
        // along the parent's forward axis.
        if (doFlip)
        {
            startPt -= panelXform.forward * thickness / 2;
        }
        else
        {
            startPt += panelXform.forward * thickness / 2;
        }

        // The end point lies panelWidth along the parent's negative right axis from the start; a
        // width of 0.9 puts it 0.9 units to the left of the start.
        endPt = startPt - panelXform.right * parentDoor.panelWidth; //cut at end of wall
    }

    /// <summary>
    /// Find the closest object, we will be ignoring collision on this object
    /// </summary>
    private void FindKnownWallside()
    {
        knownWallside = null;
        if (parentWall == null) return;
        float? minDistance = null;
        WallSide wallSide = null;

        // ForEachWallSide is fed its last result until it returns null, so every side of the wall
        // is visited.
        while ((wallSide = parentWall.ForEachWallSide(wallSide)) != null)
        {
            if (wallSide.gameObject == null) continue;

            Bounds b = Utils.GetMeshBounds(wallSide.gameObject);
            float minDist = Vector3.Distance(b.center, parentWall.transform.position);

            // Strict less-than keeps the first side found when distances tie.
            if (minDistance == null || minDist < minDistance)
            {
                minDistance = minDist;
                knownWallside = wallSide.gameObject;
            }
        }
    }

    public bool HasCollision { private set; get; } = false;

    private void OnTriggerEnter(Collider collision)
    {
        // Latched: after the first relevant hit, later triggers are ignored until
        // ResetForNewCollision clears the flag.
        if (HasCollision) return;

        bool hasDoor = collision.tag == "Door";
        bool hasWindow = IsWindowCollidable && collision.tag == "Window";
        bool hasObject = collision.GetComponent<ObjectInfo>() != null;
        bool hasWallSide = IsWallCollidable && collision.tag == "WallSide";
        // Skirting counts only when it belongs to a curved wall.
        bool hasSkirting = collision.CompareTag("Skirting") && collision.gameObject.GetComponent<SkirtingObj>().skirting.wallSide.wall.IsCurved();
        if (!hasDoor && !hasObject && !hasWindow && !hasWallSide && !hasSkirting) return;

        // Is this the known neigbhouring wall?
        GameObject tmp = collision.gameObject;
        // Hits on the panel's own wall, or on its nearest side, come from the door sitting in that
        // wall and are not counted.
        if (hasWallSide && (knownWallside == tmp.gameObject || tmp.GetComponent<WallSide>()?.wall == parentWall))
            return;

        //Check if we collide with another panel of the same door
        if (hasDoor)
        {
            // Panels of the same door touch each other while they fold or swing, so those hits are
            // ignored.
            Panel otherPanel = collision.GetComponent<Panel>();
            if (otherPanel && otherPanel.parentDoor == parentDoor)
                return;
        }

        HasCollision = true;
    }

    public float ColliderOffsetDirection
    {
        // Set per panel by its collection as +1 or -1; it picks which side of the panel the
        // collider is pushed to.
        set { zCenterOffsetDirection = value; }
    }

    private float BoxCenterZ
    {
        set
        {
            Vector3 originalVect = PanelCollider.center;
            originalVect.z = value;

            PanelCollider.center = originalVect;
        }

        get { return PanelCollider.center.z; }
    }

    private float BoxCenterX
    {
        set
        {
            Vector3 originalVect = PanelCollider.center;
            originalVect.x = value;

            PanelCollider.center = originalVect;
        }

        get { return PanelCollider.center.x; }
    }

    private float OffsetZPos
    {
        // Pushes the collider clear of the mesh: a default center z of 0 and a mesh depth of 0.04
        // give 0.0425.
        get { return Mathf.Abs(xyzCenterDefault.z) + Mathf.Abs(xyzMeshSizeDefault.z) + Z_OFFSET; }
    }

    public void SetupForOpeningState()
    {
        // Restores the defaults and clears HasCollision first, so a hit left over from the last
        // test cannot carry over.
        ResetForNewCollision();

        if (CanOffsetCollider)
        {
            Vector3 sizePanel = xyzSizeDefault;
            // Size is built from the captured default rather than the current size, so repeated
            // calls do not keep shrinking it.
            sizePanel.x = xyzSizeDefault.x * X_SIZE_MULTIPLIER;
            sizePanel.y = xyzSizeDefault.y * Y_SIZE_MULTIPLIER;
            sizePanel.z = Z_SIZE_TARGET;
            PanelCollider.size = sizePanel;

            float multiplierOffset = zCenterOffsetDirection;
            // With direction -1 and an OffsetZPos of 0.0425, the center z becomes -0.0425, and X
            // moves to -0.075 from XYOffset.
            BoxCenterZ = multiplierOffset * OffsetZPos;
            BoxCenterX = -XYOffset.x;
        }

        PanelCollider.isTrigger = true;
        // The door's Rigidbody uses continuous dynamic detection while opening; closing sets it
        // back to Discrete.
        parentDoor.GetComponent<Rigidbody>().collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        SetState(OPEN_STATE);
    }

    public void SetupForClosingState()
    {
        ResetForNewCollision();

        if (CanOffsetCollider)
        {
            Vector3 sizePanel = xyzSizeDefault;
            sizePanel.x = xyzSizeDefault.x * X_SIZE_MULTIPLIER;
            sizePanel.y = xyzSizeDefault.y * Y_SIZE_MULTIPLIER;
            sizePanel.z = Z_SIZE_TARGET;
            PanelCollider.size = sizePanel;

            // Closing tests the opposite face, so a panel offset to +Z when opening is offset to
            // -Z here.
            float multiplierOffset = -1 * zCenterOffsetDirection; //reverse the panel direction
            BoxCenterZ = multiplierOffset * OffsetZPos;
            BoxCenterX = -XYOffset.x;
        }

        PanelCollider.isTrigger = true;
        parentDoor.GetComponent<Rigidbody>().collisionDetectionMode = CollisionDetectionMode.Discrete;
        SetState(CLOSE_STATE);
    }
    
    #region Public

    public void ResetForNewCollision()
    {
        PanelCollider.isTrigger = false;
        HasCollision = false;

        PanelCollider.center = xyzCenterDefault;
        PanelCollider.size = xyzSizeDefault;

        SetState(NONE_STATE);
    }
    
    /// <summary>
    /// Same collider restore as ResetForNewCollision, but HasCollision and the state are kept, so
    /// the last test's result can still be read.
    /// </summary>
    public void ResetForFinishedState()
    {
        PanelCollider.isTrigger = false;
        PanelCollider.center = xyzCenterDefault;
        PanelCollider.size = xyzSizeDefault;
    }

    private void SetState(string state)
    {
    }

    #endregion
}
