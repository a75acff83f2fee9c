/*
 * Shows one dampness reading in the scene as an icon, and keeps it attached to the wall side,
 * floor or ceiling that owns it. Of its three state objects, only the one matching the reading
 * compared with the threshold is shown, and every frame the icon turns to face the camera. When
 * walls or storeys change, it re-snaps its position to the surface. Write saves the position,
 * reading, labels and a reference to the base object. Read restores them in the same order, then
 * EstablishDampnessHandler turns the base object into the right IDampnessHandler and attaches the
 * icon.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DampnessObject : BaseObject, ISelectionObject
{
    public GameObject selectionObjectGO { get { return this.gameObject; } }
    public Camera cameraToLookAt { get; private set; }
    public GameObject normalDampObj;
    public GameObject validDampObj;
    public GameObject invalidDampObj;
    public TextMeshPro idLabel;
    public TextMeshPro typeLabel;

    /// <summary>
    /// Set by Read from the saved reference; EstablishDampnessHandler replaces it with the matching
    /// wall side or the room's ceiling object.
    /// </summary>
    public GameObject attachedBaseObject;
    DampnessData _dampnessData { get; set; }
    public DampnessData dampnessData { get { return this._dampnessData; } private set { this._dampnessData = value; } }
    /// <summary>
    /// Which side of a wall the icon sits on; captured from the wall side in Write and used by
    /// EstablishDampnessHandler to pick that side again.
    /// </summary>
    private int sideIndex;

    private void Update()
    {
        if (this.cameraToLookAt != null)
        {
            // Points the icon's forward axis along the line from the camera through the icon,
            // every frame.
            this.transform.rotation = Quaternion.LookRotation(this.transform.position - this.cameraToLookAt.transform.position);
        }
    }

    #region State management
    /// <summary>
    /// Example: reading 12 gives valid, 17 gives valid, 17.5 gives invalid, and 0 or any negative
    /// value gives normal.
    /// </summary>
    public void EvaluateDampness()
    {
        if (this._dampnessData.reading <= 0)
        {
            this.SetDampnessState(DampnessData.State.normal);
        }
        else if (this._dampnessData.reading <= DampnessData.DAMPNESS_THRESHOLD)
        {
            this.SetDampnessState(DampnessData.State.valid);
        }
        else
        {
            this.SetDampnessState(DampnessData.State.invalid);
        }
    }

    public void SetDampnessState(DampnessData.State state)
    {
        // All three are hidden first, so exactly one is visible afterwards.
        this.normalDampObj.SetActive(false);
        this.validDampObj.SetActive(false);
        this.invalidDampObj.SetActive(false);

        switch (state)
        {
            case DampnessData.State.normal: this.normalDampObj.SetActive(true); break;
            case DampnessData.State.valid: this.validDampObj.SetActive(true); break;
            case DampnessData.State.invalid: this.invalidDampObj.SetActive(true); break;
        }
    }
    #endregion

    #region Creation
    /// <summary>
    /// Sets up an already-spawned component: camera, data, black id label, normal state, empty type
    /// label and side 0.
    /// </summary>
    public static DampnessObject Create(DampnessObject _dampObj, Camera cam, DampnessData data)
    {
        _dampObj.cameraToLookAt = cam;
        _dampObj.dampnessData = data;
        _dampObj.idLabel.color = Color.black;
        _dampObj.SetDampnessState(DampnessData.State.normal);
        _dampObj.SetTypeLabel("");
        _dampObj.sideIndex = 0;

        return _dampObj;
    }

    public static DampnessObject Create(Camera cam, Transform parent, DampnessData data)
    {
        // Spawns the prefab through Multiplayer under the given parent, then runs the set-up
        // overload on it.
        DampnessObject _dampObj = Multiplayer.Instantiate(DampnessObject.GetPrefab(), "DampnessIcon", parent, -1).GetComponent<DampnessObject>();

        return DampnessObject.Create(_dampObj, cam, data);
    }

    public static GameObject GetPrefab()
    {
        return Resources.Load("UI/DampnessObj") as GameObject;
    }
    #endregion

    #region Template methods
    public void UpdateIdNumber()
    {
        this.idLabel.text = this._dampnessData.id.ToString();
    }

    /// <summary>
    /// Projects the icon onto the wall at its current height, then pushes it out 0.45 along the
    /// wall direction turned 90° about Y. Example: direction (1, 0, 0) gives the offset direction
    /// (0, 0, -1).
    /// </summary>
    public void UpdateWallMount()
    {
        WallSide wallSide = this.dampnessData.dampHandler as WallSide;
        if (wallSide != null)
        {
            float distAlongWallFromCentre = wallSide.DistAlongWallFromCentre(this.transform.position);
            Vector3 distPtAlongWall = wallSide.GetPtAtDistFromCentre(distAlongWallFromCentre, this.transform.position.y);
            Vector3 normal = wallSide.GetWallVec().dir;
            normal = new Vector3(normal.z, 0, -normal.x);
            distPtAlongWall = normal * (DampnessHandler.DISTANCE_OFFSET * 1.5f) + distPtAlongWall;

            this.transform.position = distPtAlongWall;
            this.dampnessData.dampHandler = wallSide;
        }
    }
    
    /// <summary>
    /// Makes the height relative to the storey by subtracting its y. Example: storey at 3 and icon
    /// at 4.2 gives 1.2.
    /// </summary>
    public void PreUpdateWallMountedDampnessHeight()
    {
        WallSide wallSide = this.dampnessData.dampHandler as WallSide;
        if (wallSide != null)
        {
            Vector3 ptOnWall = new Vector3(0f, this.transform.position.y, 0f);
            ptOnWall.y -= wallSide.GetStorey().transform.position.y;
            this.transform.position = new Vector3(this.transform.position.x, ptOnWall.y, this.transform.position.z);
        }
    }

    /// <summary>
    /// Adds the storey's current y back, then re-snaps to the wall. Example: a stored 1.2 with the
    /// storey now at 6 gives 7.2.
    /// </summary>
    public void PostUpdateWallMountedDampnessHeight()
    {
        WallSide wallSide = this.dampnessData.dampHandler as WallSide;
        if (wallSide != null)
        {
            Vector3 ptOnWall = new Vector3(0f, this.transform.position.y, 0f);
            ptOnWall.y += wallSide.GetStorey().transform.position.y;
            this.transform.position = new Vector3(this.transform.position.x, ptOnWall.y, this.transform.position.z);
        }

        this.UpdateWallMount();
    }

    /// <summary>
    /// Floor icons get y = storey y + 0.3 + the room's floorHeightOffset; ceiling icons get y =
    /// storey y + ceilingHeight − 0.3. In both cases x and z are kept.
    /// </summary>
    public void UpdateHeight()
    {
        ArchRoom archRoom = this.dampnessData.dampHandler as ArchRoom;
        Ceiling ceiling = this.dampnessData.dampHandler as Ceiling;

        if (archRoom != null || ceiling != null)
        {
            Vector3 normal = Vector3.zero;

            if (this.typeLabel.text.Equals("F"))
            {
                normal = Vector3.up;
                Vector3 pos = this.transform.position;
                this.transform.position = normal * (DampnessHandler.DISTANCE_OFFSET) + archRoom.storey.transform.position;
                this.transform.position = new Vector3(pos.x, this.transform.position.y + archRoom.floorHeightOffset, pos.z);
            }
            else if (this.typeLabel.text.Equals("C"))
            {
                // A Ceiling handler gives its room, so the storey and ceiling height come from
                // that room.
                if (ceiling != null) { archRoom = ceiling.room; }

                normal = Vector3.down;

                Vector3 pos = this.transform.position;
                Vector3 vec = new Vector3(pos.x, archRoom.storey.transform.position.y + archRoom.storey.ceilingHeight, pos.z);
                this.transform.position = new Vector3(pos.x, (normal * (DampnessHandler.DISTANCE_OFFSET) + vec).y, pos.z);
            }
        }
    }

    public void EnableCollider(bool enable)
    {
        // Only the first collider found on the icon or its children is switched.
        Collider collider = this.GetComponentInChildren<Collider>();

        if (collider != null){ collider.enabled = enable; }
    }

    public void SetTypeLabel(String name)
    {
        this.typeLabel.text = name;
    }
    #endregion

    #region File I/O
    /// <summary>
    /// Field order must match Read: header, position, id, reading, time stamp as current-culture
    /// text, type label, side index, base object reference.
    /// </summary>
    public void Write(ApexFormat io, short flags = 2048)
    {
        io.WriteObjectHeader(Token.Dampness, flags, this.gameObject);
        io.WriteVector3(this.transform.position);
        io.WriteInt(this.dampnessData.id);
        io.WriteFloat(this.dampnessData.reading);
        io.WriteString(this.dampnessData.timeStamp.ToString());
        io.WriteString(this.typeLabel.text);

        GameObject baseObj = null;
        // The saved base object is the room for floors, the ceiling's room for ceilings, and the
        // wall itself for wall sides; EstablishDampnessHandler maps each of them back.
        ArchRoom archRoom = this.dampnessData.dampHandler as ArchRoom;
        if (archRoom != null)
        {
            baseObj = archRoom.gameObject;
        }

        Ceiling ceiling = this.dampnessData.dampHandler as Ceiling;
        if (ceiling != null)
        {
            baseObj = ceiling.room.gameObject;
        }

        WallSide wallSide = this.dampnessData.dampHandler as WallSide;
        if (wallSide != null)
        {
            this.sideIndex = wallSide.GetWallVec().sideIndex;
            baseObj = wallSide.wall.gameObject;
        }

        io.WriteInt(this.sideIndex);
        io.WriteObjectRef(baseObj);
    }

    public static GameObject Read(ApexFormat io, short flags = 2048)
    {
        string tag;
        int netId = -1;
        GameObject dampnessIconObj = io.ReadObjectHeader(flags, out tag, out netId);

        // Flag 1024, the one used for delete undo entries, sets skipNextGroup on the reader.
        if (Utils.HasBit(flags, 1024))
        {
            io.skipNextGroup = true;
        }

        // With flag 2048 a fresh icon is spawned and given the saved net id; otherwise the object
        // returned by the header is reused.
        if (Utils.HasBit(flags, 2048))
        {
            dampnessIconObj = DampnessObject.Create(MainSystem.shared.cam, MainSystem.shared.dampnessHandler.dampnessHolder.transform, new DampnessData()).gameObject;
            if (dampnessIconObj != null)
            {
                Multiplayer.SetNetId(dampnessIconObj, netId);
            }
        }

        DampnessObject dampObj = null;

        if (dampnessIconObj != null)
        {
            dampObj = dampnessIconObj.GetComponent<DampnessObject>();
        }

        if (dampObj == null)
        {
            return null;
        }
        
        dampObj.transform.position = io.ReadVector3(null, true);
        dampObj.dampnessData.id = io.ReadInt();
        dampObj.dampnessData.reading = io.ReadFloat();
        string timeStampText = io.ReadString();
        DateTime timeStamp;
        // Tries the current culture first, then the invariant culture; if both fail, TryParse
        // leaves DateTime.MinValue.
        if (!DateTime.TryParse(timeStampText, out timeStamp))
            DateTime.TryParse(timeStampText, CultureInfo.InvariantCulture, DateTimeStyles.None, out timeStamp);
        dampObj.dampnessData.timeStamp = timeStamp;
        dampObj.SetTypeLabel(io.ReadString());
        dampObj.sideIndex = io.ReadInt();

        GameObject baseObj;
        io.ReadObjectRef(out baseObj, "Find dampness' IDampnessHandler reference");
        if (baseObj != null)
        {
            dampObj.attachedBaseObject = baseObj;
        }

        dampObj.EstablishDampnessHandler();

        return dampObj.gameObject;
    }

    public void EstablishDampnessHandler()
    {
        if (this.attachedBaseObject == null)
        {
            Debug.LogError("Dampness object has no base object attached to establish a dampness handler.");
            return;
        }

        Wall wall = this.attachedBaseObject.GetComponent<Wall>();
        if (wall != null)
        {
            // Looks for the wall side with the saved sideIndex; if none exists yet, the base
            // object stays the wall and triggers the delayed retry below.
            foreach (var wv in wall.wallVecs)
            {
                if (wv.sideIndex == this.sideIndex && wv.wallSide != null)
                {
                    WallSide wallSide = wv.wallSide;
                    this.attachedBaseObject = wallSide.gameObject;
                }
            }
            if (this.attachedBaseObject == wall.gameObject)
            {
                Utils.CallMethodAfterDelay(this, EstablishDampnessHandler, 0f);     // a scene being read has no wall sides yet: attached once LateUpdate has built them
                return;
            }

        }

        // Ceiling icons are saved against their room, so the room's ceilingObj is used as the base
        // object.
        if (this.typeLabel.text != null && !this.typeLabel.text.Equals("") && this.typeLabel.text.Equals("C"))
        {
            ArchRoom archRoom = this.attachedBaseObject.GetComponent<ArchRoom>();
            if (archRoom != null)
            {
                this.attachedBaseObject = archRoom.ceilingObj;
            }
            else
            {
                Debug.LogError("Attached Object doesn't have a ceiling handler");
            }
        }

        IDampnessHandler dampHandler = this.attachedBaseObject.GetComponent<IDampnessHandler>();
        if (dampHandler != null)
        {
            dampHandler.AttachDampness(this);
            this.dampnessData.dampHandler = dampHandler;
            // Attaching also refreshes the shown state from the reading just loaded.
            this.EvaluateDampness();
        }
        else
        {
            Utils.LogError("DampnessObject.Read(): Does not have an IDampnessHandler reference.");
        }
    }
    #endregion
}
