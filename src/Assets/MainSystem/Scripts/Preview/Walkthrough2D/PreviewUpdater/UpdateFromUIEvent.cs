/*
 * Each Update applies pending UI requests stored on the PreviewStructure: a selected area layer, a
 * requested colour mode and a room colour change. A layer request clears earlier highlights on
 * every storey and creates the area table if needed. It then either shows the table, legends,
 * highlight meshes and area colours, or, for the empty selection, hides the table and returns to
 * the room label colour mode. Both branches set onChangeColor, which the next step consumes to
 * show or hide stair holes. selectedLayer and onChangeColor are reset to null after handling, so
 * each of those requests runs once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Walkthrough2D.AreaModule;

namespace Walkthrough2D.Preview
{
/// <summary> Updates preview's state from the user's interaction on the PreviewUI. </summary>
public class UpdateFromUIEvent : IUpdateWalkthrough2D
{
    /// <summary> The preview model. </summary>
    private PreviewStructure preview;
    /// <summary>
    /// Reloaded from preview.areaTable at the start of every layer pass.
    /// </summary>
    private PreviewAreaTable areaTableView;

    public UpdateFromUIEvent(PreviewStructure structure)
    {
        preview = structure;
    }

    public void Update(W2DStructure structure)
    {
        if (preview == null)
        {
            return;
        }

        // Order matters: OnChangeAreaLayer sets onChangeColor, and OnChangeColorMode reads it in
        // the same Update.
        OnChangeAreaLayer();
        OnChangeColorMode();
        OnChangeRoomColor();
    }

    private void OnChangeAreaLayer()
    {
        areaTableView = preview.areaTable;
        AspectRatioHandler aspectHandler = MainSystem.shared.aspectRationHandler;
        // While a new scale is pending, it is pushed to an existing table every Update, even
        // without a layer request.
        bool newScaleExists = aspectHandler != null && aspectHandler.newScale.HasValue;

        if (areaTableView != null && newScaleExists)
        {
            areaTableView.UpdateScale(aspectHandler.scale);
        }

        string selectedLayer = preview.selectedLayer;
        // With no pending selection, only the scale update above happens.
        if (selectedLayer == null) return;
        IEnumerable<FilteredArea> shownAreas = preview.areasInStoreys.GetAreasToShow(selectedLayer);
        // Reference comparison with the EMPTY sentinel is what tells "Nothing to Show" apart from
        // a real layer.
        bool layerExist = shownAreas != AreasInStoreys.EMPTY;

        RemoveHighlights();

        if (areaTableView == null)
        {
            // Stored back on the preview so later passes reuse the same table.
            areaTableView = preview.areaTable = PreviewAreaTable.Create(preview.uiContainer);            
        }

        if (layerExist)
        {
            if (aspectHandler)
            {
                areaTableView.UpdateScale(aspectHandler.scale);
            }

            areaTableView.gameObject.SetActive(true);
            HandleLegendVisibility(selectedLayer);
            areaTableView.UpdateViewedData(selectedLayer, shownAreas);
            ShowAreaHighlights(shownAreas);
            OnShowAreaColor(true);
            // Area mode makes isRoom false in OnChangeColorMode, so stair holes are hidden.
            preview.onChangeColor = ColorMode.Area;
        }
        else
        {
            // User has selected "Nothing to Show".
            HandleLegendVisibility(null);
            RemoveUI();
            OnShowAreaColor(false);
            // Falls back to the room label's own mode; any mode other than Area shows stair holes.
            preview.onChangeColor = preview.roomlabelSetting.colorMode;
        }

        preview.selectedLayer = null;
    }

    private void OnChangeColorMode()
    {
        // We don't need to change color
        if (!preview.onChangeColor.HasValue) return;
        // Any mode other than Area counts as room colouring, so holes are shown for it.
        bool isRoom = preview.onChangeColor.Value != ColorMode.Area;
        ShowStairsHoles(isRoom);
        preview.onChangeColor = null;
    }

    private void OnChangeRoomColor()
    {
        RoomReference roomData = preview.onRoomColourChanged;
        if (roomData == null) return;
        ShowStairsHoles(roomData.archRoom);
    }

    // Show holes above or below rooms from downstairs/upstairs on the storeys below
    private void ShowStairsHoles(bool showHole, ArchRoom room = null)
    {
        // With no room given, every storey is visited; otherwise only the room's storey.
        foreach (W2DStructure eachStructure in preview.storeyStructures)
        {
            if (room != null && eachStructure.targetStorey != room.storey)
            {
                continue;
            }

            foreach (Stairs2D eachStair in eachStructure.stairs)
            {
                DownStairsBuilder downStairs = eachStair.downStairs;
                if (downStairs == null) continue;
                if (downStairs.IsDifferentRoom(room)) continue;
                downStairs.ShowHole(showHole);
            }
        }
    }

    /// <summary>
    /// Legends are hidden first so they stay off on every early return, including the null layer
    /// name from "Nothing to Show".
    /// </summary>
    private void HandleLegendVisibility(string layerName)
    {
        areaTableView.ShowLegends(false, false);
        if (!preview.hasLowCeiling && !preview.hasUnusableSpace) return;

        LayerGroup layerGroup = preview.areasInStoreys.GetLayer(layerName);
        if (layerGroup == null) return;

        bool showLowCeiling, showUnusableSpace;
        FindLegendVisibility(layerGroup, preview.areaMeshViews, out showLowCeiling, out showUnusableSpace);

        areaTableView.ShowLegends(showLowCeiling, showUnusableSpace);
    }

    /// <summary>
    /// A legend is shown only if some visible mesh view has that flag and its mesh is not in the
    /// selected layer. A visible low-ceiling view whose mesh belongs to the layer does not turn the
    /// legend on.
    /// </summary>
    private void FindLegendVisibility(LayerGroup group, ICollection<AreaMeshView> showMeshes, out bool showLowCeiling, out bool showUnusableSpace)
    {
        showLowCeiling = showUnusableSpace = false;

        HashSet<AreaMesh> ignoreMeshes = new HashSet<AreaMesh>(group.allMeshes);
        foreach (AreaMeshView eachMeshView in showMeshes)
        {
            if (!eachMeshView.hasVisibleMesh) continue;

            // The !showLowCeiling test skips further checks once the flag is found.
            if (preview.hasLowCeiling && !showLowCeiling && eachMeshView.lowRoomCeiling && !ignoreMeshes.Contains(eachMeshView.areaMesh))
            {
                showLowCeiling = true;
            }

            if (preview.hasUnusableSpace && !showUnusableSpace && eachMeshView.isUnusable && !ignoreMeshes.Contains(eachMeshView.areaMesh))
            {
                showUnusableSpace = true;
            }
        }
    }

    private void OnShowAreaColor(bool state)
    {
        RoomLabelSetting roomLabelSetting = preview.roomlabelSetting;
        if (roomLabelSetting) roomLabelSetting.OnShowAreaColour(state);

        // Room highlights show only when area colouring is off.
        bool highlightVisibility = !state;
        foreach (W2DStructure eachStructure in preview.storeyStructures)
        {
            eachStructure.layers.SetHighlightVisibiliyOfRoom(highlightVisibility);
        }
    }

    private void ShowAreaHighlights(IEnumerable<FilteredArea> shownAreas)
    {
        foreach (FilteredArea eachArea in shownAreas)
        {
            AreaGroup areaGroup = eachArea.sourceArea;

            foreach (AreaMesh eachAreaMesh in eachArea.allMeshes)
            {
                Storey targetStorey = eachAreaMesh.areaDependency.GetStorey();
                if (targetStorey == null) continue;
                // Every storey returned by a mesh's dependency must be a key in
                // storeyStructureMap, or the indexer throws.
                W2DStructure structure = preview.storeyStructureMap[targetStorey];

                // The highlight uses the storey's highlightedAreas collection, which
                // RemoveHighlights clears on the next selection.
                AreaHighlight highlight = new AreaHighlight(eachAreaMesh, structure.layers.highlightedAreas);
                eachAreaMesh.GenerateMesh();

                Material mat = areaGroup.GetMaterial();
                eachAreaMesh.SetMaterial(mat);

                highlight.Show();
                highlight.view.transform.AlignWithParentXZ();
                // Put on the 2D-only preview layer.
                highlight.view.layer = UnityLayer.Preview2DOnly;
            }
        }
    }

    private void RemoveUI()
    {
        if (preview.areaTable == null) return;
        preview.areaTable.gameObject.SetActive(false);
    }

    private void RemoveHighlights()
    {
        foreach (W2DStructure eachStructure in preview.storeyStructures)
        {
            eachStructure.layers.highlightedAreas.Clear();
        }
    }
}
}
