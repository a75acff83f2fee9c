/*
 * Refreshes the area highlights and the area information table for the layer last selected in the
 * preview. Update first passes any pending scale to the table. It then reads
 * preview.selectedLayer, clears the old highlights and creates the table if it does not exist yet.
 * When the layer has areas to show, it shows the table, legends, data and area meshes and turns
 * area colouring on; otherwise it hides these and turns colouring off. All state lives on the
 * PreviewStructure, and Update clears selectedLayer at the end, so each selection is handled once.
 */
using UnityEngine;
using Walkthrough2D.AreaModule;

namespace Walkthrough2D.Preview
{
    /// <summary>
    /// 意図：表示されているストーリーでのエリア強調データを更新するクラス
    /// 目的：エリアが強調表示される処理を一つのタスクとして扱うため、メッシュに関するデータを表示するストーリーのレイヤーに覚えさせる
    /// </summary>
    public class UpdateFromLayerSelect : IUpdateWalkthrough2D
    {
        /// <summary>
        /// Holds the shared preview state that is read and written here; when it is null, Update
        /// does nothing.
        /// </summary>
        private PreviewStructure preview;
        /// <summary>
        /// Re-read from preview.areaTable on every Update and created there on demand, so this
        /// cache never outlives one call.
        /// </summary>
        private PreviewAreaTable areaTableView;

        public UpdateFromLayerSelect(PreviewStructure structure)
        {
            preview = structure;
        }

        public void Update(W2DStructure structure)
        {
            if (preview == null)
            {
                return;
            }

            areaTableView = preview.areaTable;
            var scaleHandler = MainSystem.shared.aspectRationHandler;
            // The scale goes to the table only once newScale has a value; until then, the table
            // keeps its current scale.
            bool scaleHasBeenApplied = scaleHandler != null && scaleHandler.newScale.HasValue;
            if (areaTableView != null && scaleHasBeenApplied)
            {
                areaTableView.UpdateScale(scaleHandler.scale);
            }

            string selectedLayer = preview.selectedLayer;
            if (selectedLayer == null)
            {
                return;
            }
                
            var shownAreas = preview.areasInStoreys.GetAreasToShow(selectedLayer);
            // Compared with the EMPTY sentinel by reference, so hasAreas is true for any other
            // returned value.
            bool hasAreas = shownAreas != AreasInStoreys.EMPTY;

            // Runs before either branch, so highlights from the previous selection are cleared
            // even when the new layer has nothing to show.
            RemoveHighlights();

            if (areaTableView == null)
            {
                // Stored back on preview so that RemoveUI and later calls use the same table.
                areaTableView = preview.areaTable = PreviewAreaTable.Create(preview.uiContainer);
            }

            if (hasAreas)
            {
                if (scaleHandler)
                {
                    areaTableView.UpdateScale(scaleHandler.scale);
                }

                areaTableView.gameObject.SetActive(true);

                HandleLegendVisibility(selectedLayer);
                areaTableView.UpdateViewedData(selectedLayer, shownAreas);
                ShowAreaHighlights(shownAreas);
                OnShowAreaColor(true);
            }
            else
            {
                HandleLegendVisibility(null);
                RemoveUI();
                OnShowAreaColor(false);
            }

            // Consumes the selection; a new one must be set before the highlights change again.
            preview.selectedLayer = null;
        }


        private void HandleLegendVisibility(string layerName)
        {
            // Both legends are hidden first, so each early return below leaves them hidden.
            areaTableView.ShowLegends(false, false);
            if (!preview.hasLowCeiling && !preview.hasUnusableSpace)
            {
                return;
            }

            var layer = preview.areasInStoreys.GetLayer(layerName);
            if (layer == null)
            {
                return;
            }

            // Only the views in preview.areaMeshViews are checked, against the meshes of the
            // selected layer group.
            FindLegendVisibility(layer, preview.areaMeshViews, out var showLowCeiling, out var showUnusableSpace);
            areaTableView.ShowLegends(showLowCeiling, showUnusableSpace);
        }

        private void FindLegendVisibility(
            LayerGroup group,
            System.Collections.Generic.ICollection<AreaMeshView> showMeshes,
            out bool showLowCeiling,
            out bool showUnusableSpace)
        {
            showLowCeiling = showUnusableSpace = false;
            // A set of the group's meshes gives fast Contains checks inside the loop below.
            var filteredMeshes = new System.Collections.Generic.HashSet<AreaMesh>(group.allMeshes);

            foreach (var meshView in showMeshes)
            {
                if (!meshView.hasVisibleMesh)
                {
                    continue;
                }

                // A flag is set only by a visible view whose area mesh is not in the group; for
                // example, a low-ceiling view whose mesh lies outside the group shows that legend.
                // Once a flag is set, it stays set.
                if (preview.hasLowCeiling && !showLowCeiling && meshView.lowRoomCeiling && !filteredMeshes.Contains(meshView.areaMesh))
                {
                    showLowCeiling = true;
                }
                if (preview.hasUnusableSpace && !showUnusableSpace && meshView.isUnusable && !filteredMeshes.Contains(meshView.areaMesh))
                {
                    showUnusableSpace = true;
                }
            }
        }
        
        private void OnShowAreaColor(bool state)
        {
            var settings = preview.roomlabelSetting;
            if (settings)
            {
                settings.OnShowAreaColour(state);
            }

            // Room highlights are the inverse of area colouring: turning colours on hides room
            // highlights on every storey.
            var highlightVisibility = !state;
            foreach (var storey in preview.storeyStructures)
            {
                storey.layers.SetHighlightVisibiliyOfRoom(highlightVisibility);
            }
        }

        private void ShowAreaHighlights(System.Collections.Generic.IEnumerable<FilteredArea> shownAreas)
        {
            foreach (var area in shownAreas)
            {
                var areaGroup = area.sourceArea;
                foreach (var areaMesh in area.allMeshes)
                {
                    // Meshes with no storey are skipped, because their highlight needs that
                    // storey's highlightedAreas collection.
                    Storey storey = areaMesh.areaDependency.GetStorey();
                    if (storey == null)
                    {
                        continue;
                    }

                    var highlightableStorey = preview.storeyStructureMap[storey];
                    var highlight = new AreaHighlight(areaMesh, highlightableStorey.layers.highlightedAreas);

                    // The mesh is generated before the group's material is set on it, and both
                    // steps come before Show.
                    areaMesh.GenerateMesh();
                    var material = areaGroup.GetMaterial();
                    areaMesh.SetMaterial(material);

                    highlight.Show();
                    // After Show, the view is aligned with its parent on X and Z and put on the
                    // preview's render layer.
                    highlight.view.transform.AlignWithParentXZ();
                    highlight.view.layer = preview.assignedLayer;
                }
            }
        }

        /// <summary>
        /// 意図：エリア情報表の非表示
        /// 目的：フロアクリック時の情報表表示の更新
        /// </summary>
        private void RemoveUI()
        {
            if (preview.areaTable == null)
            {
                return;
            }
            // 情報表の非表示
            preview.areaTable.gameObject.SetActive(false);
        }
        
        /// <summary>
        /// 意図：エリアの強調表示の解除を行う
        /// 目的：フロアクリック、ビルボードのクリック時の強調表示の解除
        /// </summary>
        private void RemoveHighlights()
        {
            // エリア透過用のメッシュの破棄
            foreach (var storey in preview.storeyStructures)
            {
                // Clearing every storey's collection is how the highlights for all storeys are
                // removed.
                storey.layers.highlightedAreas.Clear();
            }
        }
    }
}
