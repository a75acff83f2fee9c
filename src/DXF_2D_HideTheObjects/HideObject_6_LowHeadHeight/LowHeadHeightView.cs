/*
 * Owns the GameObject, MeshFilter, MeshRenderer and Mesh that draw one low-head-height area in 2D.
 * Create builds the object once, names it after the room and fills it through Refresh, which swaps
 * in a fresh mesh from the area mesh. OnCreateView2D calls Create and then registers the owning
 * ProceduralView on the room. Destroy releases the object and the mesh, and then passes null to
 * the room.
 */
using System;
using UnityEngine;
using Walkthrough2D.AreaModule;

namespace Walkthrough2D
{
    /// <summary>
    /// Basic ViewCreator, Destroyer and Refresher to use for LowHead Height Rooms
    /// </summary>
    internal sealed class LowHeadHeightView : ViewCreator, ViewDestroyer, ViewRefresher
    {
        public GameObject createdView { get; private set; }

        private LowHeadHeightAreaMesh areaMesh;
        private readonly Material viewMaterial;
        private Mesh viewMesh;
        private MeshFilter filter;

        public LowHeadHeightView(LowHeadHeightAreaMesh areaMesh, Material material)
        {
            this.viewMaterial = material;
            this.areaMesh = areaMesh;
        }

        internal void OnCreateView2D(ProceduralView view)
        {
            Create();
            TrySetLowCeiling(view);
        }

        private void TrySetLowCeiling(ProceduralView view)
        {
            if (areaMesh != null && areaMesh.room != null)
            {
                areaMesh.room.SetLowCeilingView2D(view);
            }
        }

        public void Create()
        {
            // Repeat calls return here, so the object and its components are made only once.
            if (createdView != null)
            {
                return;
            }

            string roomName = (areaMesh.room != null) ? areaMesh.room.roomName : "Null";
            createdView = new GameObject("LowHeadHeight-" + roomName);
            filter = createdView.AddComponent<MeshFilter>();
            Renderer r = createdView.AddComponent<MeshRenderer>();
            r.sharedMaterial = viewMaterial;

            // Refresh has to come after filter is assigned, because it returns without building a
            // mesh while filter is null.
            Refresh();
        }

        public void Destroy()
        {
            if (createdView != null)
            {
                GameObject.Destroy(createdView);
            }

            if (viewMesh != null)
            {
                UnityEngine.Object.Destroy(viewMesh);
            }

            // Passes null to the room in place of the view that OnCreateView2D registered.
            TrySetLowCeiling(null);
        }

        public void Refresh()
        {
            // The previous mesh is destroyed before the early returns, so it is released even when
            // no replacement is built.
            if (viewMesh != null)
            {
                UnityEngine.Object.Destroy(viewMesh);
            }
            if (areaMesh == null)
            {
                return;
            }
            if (filter == null)
            {
                return;
            }

            // Assigned through sharedMesh so that the filter uses this exact Mesh, which viewMesh
            // tracks for later destruction.
            viewMesh = areaMesh.CreateMesh();
            filter.sharedMesh = viewMesh;
        }
    }
}
