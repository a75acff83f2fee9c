/*
 * Keeps a window's 3D and 2D views in step with its opening and type. Create places the object,
 * rebuilds the metadata from the opening, type and pane count, and keeps one 3D builder, swapping
 * between the bay and in-wall kinds when the type's style changes. The 2D builder is chosen from
 * that 3D builder and the pane count. Write and Read carry the opening, type id, pane settings
 * and, for bays, five bay parameters in one fixed order. Registration with SceneTrackers spans the
 * component's Awake to OnDestroy.
 */
using System.Collections.Generic;
using Tango_AR_3D_Space_Plotter;
using UnityEngine;
using Walkthrough2D;

// A window in a wall opening: its type (ArchWindowPrototype) and panes. The 3D panes are made by a Window3DBuilder
// (in the wall, or a bay out of it), the 2D plan view by the matching Window2DBuilder (Request2DBuilder).
public class Window : EmptyOpening
{
    // widest pane of a window that chooses its number of panes itself (curved walls)
    public const float maxAutoPaneWidth = 0.6f;

    [HideInInspector] public ArchWindowPrototype type;
    /// <summary>
    /// The number of panes across, used whenever auto panes do not apply.
    /// </summary>
    [HideInInspector] public int mNumPanesX = 1;
    [HideInInspector] public bool mAutoPanes;
    [HideInInspector] public Mesh fill;

    /// <summary>
    /// Null until Create succeeds. It is replaced when the type's style switches between bay and
    /// non-bay.
    /// </summary>
    Window3DBuilder builder3D;
    ArchWindowMetadata metadata;

    public BayWindow3DBuilder bayWindow => builder3D as BayWindow3DBuilder;

    /// <summary>
    /// With no builder, a new empty list is returned on each call.
    /// </summary>
    public List<Panel2D> panels => builder3D != null ? builder3D.panels : new List<Panel2D>();

    /// <summary>
    /// Auto counting only applies on a curved wall. On a straight wall, or without an opening or
    /// wall, mNumPanesX is used even when mAutoPanes is set.
    /// </summary>
    public int panelCount => mAutoPanes && opening != null && opening.wall != null && opening.wall.IsCurved() ? ComputeAutoPanelCount() : mNumPanesX;

    public int ComputeAutoPanelCount()
    {
        if (opening == null)
            return mNumPanesX;
        // Gives one pane per started maxAutoPaneWidth of arc, with at least one. For example, an
        // arc of 1.5 gives ceil(2.5) = 3 panes, and an arc of 0 gives 1.
        return Mathf.Max(1, Mathf.CeilToInt(opening.ArcWidth() / maxAutoPaneWidth));
    }

    public void RequestViewUpdate(ArchWindowMetadata newMetadata)
    {
        // Only the type and pane count outlast Create. Create overwrites metadata from the
        // opening, type and mNumPanesX unless the opening or wall is missing.
        metadata = newMetadata;
        type = newMetadata.type;
        mNumPanesX = newMetadata.panelCount;
        if (builder3D != null)
        {
            builder3D.Destroy();
            builder3D = null;
        }
        Create();
    }

    // (Re)makes the window at its opening
    public void Create()
    {
        if (opening == null || opening.wall == null)
            return;
        UpdateTransform();
        metadata = ArchWindowMetadata.Create(opening, type, mNumPanesX);
        bool wantBay = type != null && type.style == ArchWindowPrototype.Style.Bay;
        // An existing builder is kept unless its kind no longer matches. For example, a type
        // switched to Bay style replaces the in-wall builder with a BayWindow3DBuilder.
        if (builder3D == null || (builder3D is BayWindow3DBuilder) != wantBay)
        {
            if (builder3D != null)
                builder3D.Destroy();
            if (wantBay)
                builder3D = Window3DBuilder.NewBuilder<BayWindow3DBuilder>(this, metadata);
            else
                builder3D = Window3DBuilder.NewBuilder<InWallWindow3DBuilder>(this, metadata);
        }
        builder3D.Create3D();
    }

    // Lays the panes out again (before the 2D view is redrawn)
    public void UpdatesPanelData()
    {
        // With no builder yet, a full Create lays out the panes instead.
        if (builder3D == null)
        {
            Create();
            return;
        }
        builder3D.UpdatePanels();
    }

    public ViewBuilder Request2DBuilder(WindowReference windowReference)
    {
        if (builder3D == null)
            Create();
        // Bay is checked first. Otherwise a positive pane count gives the in-wall 2D builder and
        // zero gives the filler builder. If Create returned early, the builder stays null and the
        // bay branch is skipped.
        if (bayWindow != null)
            return Window2DBuilder.NewBuilder<BayWindow2DBuilder>(windowReference);
        if (panelCount > 0)
            return Window2DBuilder.NewBuilder<InWallWindow2DBuilder>(windowReference);
        return Window2DBuilder.NewBuilder<OpeningFiller2DBuilder>(windowReference);
    }

    void Awake()
    {
        SceneTrackers.CreateWindow(this);
    }

    void OnDestroy()
    {
        SceneTrackers.DestroyWindow(this);
        // The 3D builder is torn down along with the component.
        if (builder3D != null)
            builder3D.Destroy();
    }

    public new void Write(ApexFormat io, short flags = ApexFormat.isCreating)
    {
        if (opening == null)
        {
            Utils.LogError("Window.Write(): null opening");
            return;
        }
        io.WriteObjectHeader(Token.Window, flags, gameObject);
        opening.Write(io);
        io.WriteString(type != null ? type.id : "");
        io.WriteInt(mNumPanesX);
        io.WriteBool(mAutoPanes);
        var bay = bayWindow;
        // This flag tells Read whether the five bay fields follow, in this order.
        io.WriteBool(bay != null);
        if (bay != null)
        {
            io.WriteFloat(bay.depth);
            io.WriteInt(bay.sidePanelCount);
            io.WriteFloat(bay.widthRatio);
            io.WriteBool(bay.isOnFloor);
            io.WriteBool(bay.isOnCeiling);
        }
    }

    public new static GameObject Read(ApexFormat io, short flags = ApexFormat.isCreating)
    {
        if (flags.HasBit(ApexFormat.isCreating) && io.wall == null)
        {
            Utils.LogError("Window.Read(): not called within a Token.CurrentWall group");
        }

        var gameObject = io.ReadObjectHeader(flags, out var name, out var netId);

        if (flags.HasBit(ApexFormat.isCreating) && io.wall != null)
        {
            gameObject = Multiplayer.Instantiate(ReadIFC.self.windowPrefab, name, io.wall.transform);
            Multiplayer.SetNetId(gameObject, netId);
        }

        Window window = gameObject != null ? gameObject.GetComponent<Window>() : null;
        if (window == null)
        {
            return null;
        }

        Opening.Read(io, flags, window);

        string typeId = io.ReadString("type");
        // The type is looked up by id in basicWindows. It is null if that table is not set.
        window.type = ArchWindowTypes.basicWindows != null ? ArchWindowTypes.basicWindows.GetType(typeId) : null;
        window.mNumPanesX = io.ReadInt("numPanesX");
        window.mAutoPanes = io.ReadBool("autoPanes");
        bool isBay = io.ReadBool("isBay");
        if (window.opening != null && window.opening.endDist < window.opening.startDist)
        {
            window.opening.Flip();
        }
        // The bay fields come after this Create because Create is what makes a BayWindow3DBuilder
        // from the type's style. The values then have a target, and a second Create rebuilds with
        // them.
        window.Create();
        if (isBay)
        {
            float depth = io.ReadFloat("depth");
            int sidePanelCount = io.ReadInt("sidePanelCount");
            float widthRatio = io.ReadFloat("widthRatio");
            bool onFloor = io.ReadBool("isOnFloor");
            bool onCeiling = io.ReadBool("isOnCeiling");
            // If the type is not a bay style, no bay builder exists. The five values are still
            // read, which keeps the stream aligned, and are then dropped.
            var bay = window.bayWindow;
            if (bay != null)
            {
                bay.depth = depth;
                bay.sidePanelCount = sidePanelCount;
                bay.widthRatio = widthRatio;
                bay.isOnFloor = onFloor;
                bay.isOnCeiling = onCeiling;
                window.Create();
            }
        }
        return gameObject;
    }
}
