/*
 * Ties a wall opening to its scene object. It places the object at the opening, sizes a picking
 * box and the rim's mesh collider to it, and writes or reads it in the ApexFormat stream. When
 * creating, Read expects a current wall on the reader: it instantiates the prefab under that wall,
 * fills the opening from the stream, flips reversed openings, then places the object. Write and
 * Read keep the same order: object header first, then the opening's own data.
 */
using System;
using UnityEngine;

// The scene object of an opening in a wall (the hole itself, with the rim mesh lining it). Door and Window are its
// kinds that fill the hole; an EmptyOpening on its own is a door- or window-shaped hole.
public class EmptyOpening : BaseObject
{
    /// <summary>
    /// Bits combine, e.g. Width | Height is 3; None (0) sets no bit.
    /// </summary>
    [Flags]
    public enum LockMask
    {
        None = 0,
        Width = 1 << 0,
        Height = 1 << 1,
        Bottom = 1 << 2,
        Position = 1 << 3
    }

    [HideInInspector] public Opening opening;
    [HideInInspector] public LockMask lockMask;

    GameObject _wallRim;

    // The mesh lining the hole through the wall (tag "WallRim"), made on first use
    public GameObject wallRim
    {
        get
        {
            // A destroyed rim compares equal to null in Unity, so the search by tag runs again
            // after the rim is removed.
            if (_wallRim == null)
            {
                foreach (Transform child in transform)
                {
                    if (child.CompareTag("WallRim"))
                    {
                        _wallRim = child.gameObject;
                        break;
                    }
                }
            }
            // No child is tagged WallRim, so a new empty mesh object is made under this transform.
            // It is tagged so later searches find it.
            if (_wallRim == null)
            {
                _wallRim = Utils.CreateEmptyMeshObject("WallRim", null, transform);
                _wallRim.tag = "WallRim";
            }
            return _wallRim;
        }
    }

    public bool isWindowOpening => opening != null && opening.isWindow;
    public bool isDoorOpening => opening != null && opening.isDoor;

    public float ChordWidth()
    {
        return opening != null ? opening.ChordWidth() : 0f;
    }

    // Places the object at its opening in the wall
    public void UpdateTransform()
    {
        if (opening == null || opening.wall == null)
            return;
        opening.PutWindowOrDoorInOpening(WallAlign.Centre);
        CreateColliders();
    }

    // A box over the hole (for picking) and the rim's mesh collider
    public void CreateColliders()
    {
        if (opening == null || opening.wall == null)
            return;
        float width = ChordWidth();
        float height = opening.Height();
        float depth = opening.wall.thickness;
        var box = GetComponent<BoxCollider>();
        if (box == null)
            box = gameObject.AddComponent<BoxCollider>();
        box.size = new Vector3(width, height, depth);
        // The centre is offset by half the width and half the height but not by depth. For
        // example, 1 by 2 gives centre (0.5, 1, 0), so the box spans the full wall thickness
        // around the object's plane.
        box.center = new Vector3(width / 2, height / 2, 0);

        var rimFilter = wallRim.GetComponent<MeshFilter>();
        // The rim collider is only set once the rim has a mesh. Until then any existing collider
        // is left unchanged.
        if (rimFilter != null && rimFilter.sharedMesh != null)
        {
            var rimCollider = wallRim.GetComponent<MeshCollider>();
            if (rimCollider == null)
                rimCollider = wallRim.AddComponent<MeshCollider>();
            rimCollider.sharedMesh = rimFilter.sharedMesh;
        }
    }

    public void Write(ApexFormat io, short flags = ApexFormat.isCreating)
    {
        if (opening == null)
        {
            Utils.LogError("EmptyOpening.Write(): null opening");
            return;
        }
        io.WriteObjectHeader(Token.EmptyOpening, flags, gameObject);
        opening.Write(io);
    }

    public static GameObject Read(ApexFormat io, short flags = ApexFormat.isCreating)
    {
        // The error is only logged. Reading goes on so the header is still consumed, and the
        // object then comes from ReadObjectHeader.
        if (flags.HasBit(ApexFormat.isCreating) && io.wall == null)
        {
            Utils.LogError("EmptyOpening.Read(): not called within a Token.CurrentWall group");
        }

        var gameObject = io.ReadObjectHeader(flags, out var name, out var netId);

        if (flags.HasBit(ApexFormat.isCreating) && io.wall != null)
        {
            // When creating, the header's object is replaced by a new prefab instance parented to
            // the wall. It takes the header's name and net id.
            gameObject = Multiplayer.Instantiate(ReadIFC.self.emptyOpeningPrefab, name, io.wall.transform);
            Multiplayer.SetNetId(gameObject, netId);
        }

        EmptyOpening emptyOpening = gameObject != null ? gameObject.GetComponent<EmptyOpening>() : null;
        // Without an EmptyOpening component, it returns null without reading the opening's data.
        if (emptyOpening == null)
        {
            return null;
        }

        Opening.Read(io, flags, emptyOpening);
        // An opening read with endDist below startDist is flipped before the object is placed at
        // it.
        if (emptyOpening.opening != null && emptyOpening.opening.endDist < emptyOpening.opening.startDist)
        {
            emptyOpening.opening.Flip();
        }
        emptyOpening.UpdateTransform();
        return gameObject;
    }
}
