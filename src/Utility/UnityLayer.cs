/*
 * Looks up Unity layer indices by name and turns each into a single-bit mask for cameras and
 * raycasts, keeping both in static fields. Every field stays 0 until Init runs, so Init must be
 * called before any of them is read.
 */
using UnityEngine;

// Some constants and info about unity layers
public static class UnityLayer {
    public static int 
    UI, 
    OSK,
    Widget,
    Sketch,
    Area,
    Preview,
    Preview2DOnly, //for 2D views, only show objects visible in Preview layer
    Minimap,
    Doorway,
    Architectural,
    Sphere360,
    Dimension,
    SketchDeselectExempted,
    UIMask, 
    OSKMask,
    WidgetMask,
    SketchMask,
    AreaMask,
    PreviewMask,
    Preview2DOnlyMask,
    MinimapMask,
    DoorwayMask,
    ArchitecturalMask,
    Sphere360Mask,
    DimensionMask,
    SketchDeselectExemptedMask,
    SceneMask
    ;


    /// <summary>
    /// Indices are set before masks because each mask is built from its index, and SceneMask comes
    /// last because it clears bits from masks built above.
    /// </summary>
    public static void Init() {
        UI = LayerMask.NameToLayer("UI");
        OSK = LayerMask.NameToLayer("OSK");
        // The looked-up names are the project's layer names, which can differ from the field
        // names, as here and for Sphere360.
        Widget = LayerMask.NameToLayer("Widgets");
        Sketch = LayerMask.NameToLayer("Sketch");
        Area = LayerMask.NameToLayer("Area");
        Preview = LayerMask.NameToLayer("Preview");
        Preview2DOnly = LayerMask.NameToLayer("Preview2DOnly");
        Minimap = LayerMask.NameToLayer("Minimap");
        Doorway = LayerMask.NameToLayer("Doorway");
        Architectural = LayerMask.NameToLayer("Architectural");
        Sphere360 = LayerMask.NameToLayer("360Sphere");
        Dimension = LayerMask.NameToLayer("Dimension");
        SketchDeselectExempted = LayerMask.NameToLayer("SketchDeselectExempted");

        // Each mask is one bit at its layer index. For example, layer 5 gives 1 << 5 = 32.
        UIMask = 1 << UI;
        OSKMask = 1 << OSK;
        WidgetMask = 1 << Widget;
        SketchMask = 1 << Sketch;
        AreaMask = 1 << Area;
        PreviewMask = 1 << Preview;
        Preview2DOnlyMask = 1 << Preview2DOnly;
        MinimapMask = 1 << Minimap;
		DoorwayMask = 1 << Doorway;
		ArchitecturalMask = 1 << Architectural;
        Sphere360Mask = 1 << Sphere360;
        DimensionMask = 1 << Dimension;
        SketchDeselectExemptedMask = 1 << SketchDeselectExempted;

        //all objects except the Ignore Raycast layer
        SceneMask = Physics.DefaultRaycastLayers;

        // but not these..
        Utils.ClearBits(ref SceneMask, UIMask | MinimapMask | DoorwayMask);
    }

}
