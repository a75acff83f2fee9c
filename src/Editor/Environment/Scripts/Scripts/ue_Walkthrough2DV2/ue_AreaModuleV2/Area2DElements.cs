/*
 * Tracks which area meshes carry a highlight in the 2D area view and keeps their visibility in
 * step with a region filter. Clicks select or deselect a mesh at once, updating the group
 * controller and the structure's show and hide sets, while RequestHighlights only queues meshes
 * per group. ResolveHighlightRequests then creates the queued highlights, reapplies the filter if
 * SetFilter was called, and clears the per-batch state, so it has to run after the clicks and
 * requests of a batch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class Area2DElements
    {
        /// <summary>
        /// Presence of a key is what counts as highlighted; each highlight created here stays under
        /// its mesh until it is removed or cleared.
        /// </summary>
        private Dictionary<AreaMesh, AreaHighlight> highlightedMesh;
        /// <summary>
        /// Pending requests per group; the set keeps each mesh once per group, and the whole map is
        /// emptied at the end of ResolveHighlightRequests.
        /// </summary>
        private Dictionary<AreaGroup, HashSet<AreaMesh>> requestedHighlights = new Dictionary<AreaGroup, HashSet<AreaMesh>>();
        /// <summary>
        /// Group of the latest explicit click since the last resolve; ResolveHighlightRequests
        /// resets it to null.
        /// </summary>
        public AreaGroup updatedGroupFromClick { get; private set; }

        private AreaGroupController areaGroups;
        private AreaModuleStructure areaModeData;
        private HighlightedAreas highlighter;
        private BuildingRegion visibleRegion;

        public bool hasFilterChanges { get; private set; }

        public Area2DElements(AreaModuleStructure data, HighlightedAreas highlighter)
        {
            this.areaGroups = MainSystem.areaGroups;
            this.highlightedMesh = new Dictionary<AreaMesh, AreaHighlight>();
            this.highlighter = highlighter;
            this.areaModeData = data;
            hasFilterChanges = false;
        }

        public void SetFilter(BuildingRegion regions)
        {
            visibleRegion = regions;
            // Only marks the change; existing highlights are refreshed at the next
            // ResolveHighlightRequests.
            hasFilterChanges = true;
        }

        public bool HasHighlight => highlightedMesh.Count > 0;

        public void OnClickSelectMesh(AreaMesh areaMesh, AreaGroup group)
        {
            // Skipping an already highlighted mesh avoids a second AddMeshHighlight, whose
            // Dictionary.Add would throw on the existing key.
            if (highlightedMesh.ContainsKey(areaMesh))
            {
                return;
            }
            areaGroups.AddAreaMesh(areaMesh, group);
            AddMeshHighlight(areaMesh, group);
        }

        public void OnClickDeselect(AreaMesh areaMesh, AreaGroup group)
        {
            // A null group falls back to the controller's selected group.
            if (group == null) group = areaGroups.selected;
            if (!IsMeshHighlighted(areaMesh))
            {
                return;
            }
            AreaHighlight highlight = RemoveMeshHighlight(areaMesh, group);
            areaGroups.RemoveAreaMesh(areaMesh, group);
            // The guard above ensures RemoveMeshHighlight found an entry, so a real highlight is
            // recorded here, not null.
            areaModeData.hasHideHighlight.Add(highlight);
        }

        public void OnClickArea(AreaMesh areaMesh, bool doSelect, AreaGroup group, bool isExplicit = false)
        {
            if (doSelect)
            {
                OnClickSelectMesh(areaMesh, group);
                if (isExplicit)
                {
                    areaMesh.SetAsExplicitGroup(group);
                }
            }
            else
            {
                OnClickDeselect(areaMesh, group);
            }
            if (isExplicit)
            {
                // When two explicit clicks with different groups arrive in one batch, the warning
                // is logged and the later group wins.
                if (updatedGroupFromClick != null && updatedGroupFromClick != group)
                {
                    Utils.LogWarning("Shouldn't happen, but the previous group with explicit click will be ignored");
                }
                updatedGroupFromClick = group;
            }
        }

        public void RequestHighlights(IEnumerable<AreaMesh> mesh, AreaGroup group)
        {
            if (!requestedHighlights.TryGetValue(group, out var set))
            {
                set = new HashSet<AreaMesh>();
                requestedHighlights.Add(group, set);
            }
            set.AddRange(mesh);
        }

        public void ResolveHighlightRequests()
        {
            foreach (var kv in requestedHighlights)
            {
                var group = kv.Key;
                var meshes = kv.Value;
                // Highlights are created first; the loop below then re-checks visibility only for
                // meshes that ended up with an entry, so meshes whose GenerateMesh produced
                // nothing are skipped.
                BatchHiglight(meshes, group);

                foreach (var mesh in meshes)
                {
                    if (highlightedMesh.TryGetValue(mesh, out var highlight))
                    {
                        SetHighlightVisibility(mesh, highlight);
                    }
                }
            }
            // The filter pass runs after all requests, so newly added highlights are covered as
            // well.
            if (hasFilterChanges)
            {
                BatchFilterVisibilityApply();
            }
            hasFilterChanges = false;
            requestedHighlights.Clear();
            updatedGroupFromClick = null;
        }

        private void BatchFilterVisibilityApply()
        {
            var isNoFilter = visibleRegion == null;
            foreach (var kv in highlightedMesh)
            {
                var areaMesh = kv.Key;
                if (isNoFilter)
                {
                    kv.Value.SetVisibility(true);
                    continue;
                }

                SetHighlightVisibility(areaMesh, kv.Value);
            }
        }

        private void SetHighlightVisibility(AreaMesh areaMesh, AreaHighlight highlight)
        {
            // Example: with visibleRegion null every highlight is enabled; with a region set, a
            // mesh whose areaDependency lacks it is hidden but stays in highlightedMesh.
            var isVisible = visibleRegion == null || areaMesh.areaDependency.HasRegion(visibleRegion);
            highlight.SetVisibility(isVisible);
        }

        private void BatchHiglight(IEnumerable<AreaMesh> meshes, AreaGroup group)
        {
            foreach (var mesh in meshes)
            {
                AddMeshHighlight(mesh, group);
            }
        }

        public AreaHighlight AddMeshHighlight(AreaMesh areaMesh, AreaGroup group)
        {
            // The mesh is generated before the check; if it stays null, nothing is registered and
            // null is returned, so callers must allow a null result.
            areaMesh.GenerateMesh();
            if (areaMesh.mesh == null)
            {
                return null;
            }
            var highlight = new AreaHighlight(areaMesh, highlighter);
            group = group ?? areaMesh.GetSelectedGroup();

            // Precondition: areaMesh must not be highlighted yet, since Dictionary.Add throws on a
            // key that is already present.
            highlightedMesh.Add(areaMesh, highlight);
            var material = group.GetMaterial();
            areaMesh.SetMaterial(material);

            // Visibility is set before Show: the highlight has no renderer yet, so it only stores
            // the flag, which Show then applies to the new renderer.
            SetHighlightVisibility(areaMesh, highlight);
            highlight.Show();
            areaModeData.hasShowHighlight.Add(highlight);
            return highlight;
        }

        public void RemoveAllHighlight()
        {
            // Hides from a copied array rather than while enumerating the dictionary, then empties
            // it; these highlights are not added to hasHideHighlight.
            var highlights = new AreaHighlight[highlightedMesh.Count];
            highlightedMesh.Values.CopyTo(highlights, 0);

            foreach (var highlight in highlights)
            {
                highlight.Hide();
            }
            highlightedMesh.Clear();
        }

        public AreaHighlight RemoveMeshHighlight(AreaMesh areaMesh, AreaGroup group)
        {
            if (group == null) group = areaGroups.selected;
            if(!IsMeshHighlighted(areaMesh))
            {
                return null;
            }
            var highlight = highlightedMesh[areaMesh];
            highlightedMesh.Remove(areaMesh);
            highlight.Hide();
            return highlight;
        }

        public bool HasNoMeshHighlight(AreaMesh mesh)
        {
            return !IsMeshHighlighted(mesh);
        }

        public bool IsMeshHighlighted(AreaMesh mesh)
        {
            // The null guard matters because Dictionary.ContainsKey throws on a null key.
            if (mesh == null)
            {
                return false;
            }

            return highlightedMesh.ContainsKey(mesh);
        }
    }
}
