/*
 * Attaches a SceneElement component to a new entity and records which scene objects the element
 * stands for, in one typed slot per kind. Each Is or Has property only checks its slot for null,
 * so one element can hold several kinds at once. The Add overloads for walls, wall sides, storeys,
 * rooms, windows, doors, stairs, benches, columns and beams also set baseObject, so the last of
 * those calls decides its value. The overloads for wall joints, opening sides, openings, raw
 * openings and object info leave baseObject as it was.
 */
using UnityEngine;
using Walkthrough2D;

public sealed class SceneElement : BaseComponent
{
    #region Entity 3D Property Variables
    /// <summary>
    /// Holds the object from whichever baseObject-setting Add ran last. It stays null if only the
    /// other overloads were called.
    /// </summary>
    public BaseObject baseObject
    {
        get; private set;
    }
    public bool IsWall
    {
        get { return wall != null; }
    }

    public Wall wall
    {
        get; private set;
    }

    /// <summary>
    /// Returns the element so calls can be chained. The WallSide, Storey and ArchRoom overloads
    /// return nothing and cannot be chained.
    /// </summary>
    public SceneElement Add(Wall wall)
    {
        baseObject = this.wall = wall;
        return this;
    }

    public bool IsWallJoint { get { return wallJoint != null; } }
    public WallJoint wallJoint { get; private set; }

    public SceneElement Add(WallJoint joint)
    {
        wallJoint = joint;
        return this;
    }

    public bool IsWallSide
    {
        get { return wallside != null; }
    }

    public WallSide wallside
    {
        get; private set;
    }

    public void Add(WallSide wallSide)
    {
        baseObject = this.wallside = wallSide;
    }

    public bool IsStorey
    {
        get { return storey != null; }
    }
    public Storey storey
    {
        get; private set;
    }

    public void Add(Storey storey)
    {
        baseObject = this.storey = storey;
    }

    /// <summary>
    /// IsRoom tests the floor slot, which the ArchRoom overload fills.
    /// </summary>
    public bool IsRoom
    {
        get { return floor != null; }
    }

    public ArchRoom floor
    {
        get; private set;
    }

    public void Add(ArchRoom floor)
    {
        baseObject = this.floor = floor;
    }

    public bool IsOpeningSide
    {
        get { return openingSide != null; }
    }

    public OpeningSide openingSide
    {
        get; private set;
    }

    public SceneElement Add(OpeningSide side)
    {
        openingSide = side;
        return this;
    }

    public bool IsOpening { get { return opening != null; } }
    public Opening opening { get; private set; }

    public SceneElement Add(Opening opening)
    {
        this.opening = opening;
        return this;
    }

    public bool IsWindow
    {
        get { return window != null; }
    }

    public Window window
    {
        get; private set;
    }

    public SceneElement Add(Window window)
    {
        baseObject = this.window = window;
        return this;
    }

    public bool IsDoor
    {
        get { return door != null; }
    }

    public Door door
    {
        get; private set;
    }

    public SceneElement Add(Door door)
    {
        baseObject = this.door = door;
        return this;
    }

    public bool IsStairs
    {
        get { return stairs != null; }
    }

    public Stairs stairs
    {
        get; private set;
    }

    public SceneElement Add(Stairs stairs)
    {
        baseObject = this.stairs = stairs;
        return this;
    }

    public bool IsBench
    {
        get { return bench != null; }
    }

    public KitchenBench bench
    {
        get; private set;
    }

    public SceneElement Add(KitchenBench bench)
    {
        baseObject = this.bench = bench;
        return this;
    }

    public bool IsColumn
    {
        get { return column != null; }
    }

    public Column column
    {
        get; private set;
    }

    public SceneElement Add(Column column)
    {
        baseObject = this.column = column;
        return this;
    }

    public bool IsBeam
    {
        get { return beam != null; }
    }

    public Beam beam
    {
        get; private set;
    }

    public SceneElement Add(Beam beam)
    {
        baseObject = this.beam = beam;
        return this;
    }

    public bool HasOpening2D
    {
        get { return opening2D != null; }
    }

    public Walkthrough2D.RawOpening opening2D
    {
        get; private set;
    }

    public SceneElement Add(Walkthrough2D.RawOpening rawOpening)
    {
        opening2D = rawOpening;
        return this;
    }

    public bool IsPlaceobject
    {
        get { return placeobject != null; }
    }

    public ObjectInfo placeobject
    {
        get; private set;
    }

    public SceneElement Add(ObjectInfo placeobject)
    {
        this.placeobject = placeobject;
        return this;
    }
    #endregion
    #region 2D data
    /// <summary>
    /// Has2D and IsGhosted change only through their setters and start as false.
    /// </summary>
    public bool Has2D
    {
        get; private set;
    }
    public void SetHas2D(bool state)
    {
        this.Has2D = state;
    }

    public bool IsGhosted
    {
        get; private set;
    }
    public void SetIsGhosted(bool state)
    {
        this.IsGhosted = state;
    }
    #endregion

    /// <summary>
    /// Creates a new entity through BaseEntity and returns the SceneElement component added to it.
    /// </summary>
    public static SceneElement Create()
    {
        return BaseEntity.Create().AddComponent<SceneElement>();
    }

    /// <summary>
    /// Deselects the element through SceneTrackers first, then destroys the entity this component
    /// belongs to.
    /// </summary>
    public void Destroy()
    {
        SceneTrackers.Deselect(this);
        BaseEntity.DestroyEntity(entity);
    }
}
