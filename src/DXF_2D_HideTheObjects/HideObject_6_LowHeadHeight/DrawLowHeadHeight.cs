/*
 * Builds 2D low-head-height views for interior, visible-floor rooms whose ceiling area mesh
 * carries low-head-height data. Generate queues every structure room into addedRooms, processes
 * them, then clears the list; Update processes addedRooms as it stands. Each new view goes under
 * the low-head-height layer and into proceduralViews.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Walkthrough2D
{
    /// <summary>
    /// Handles when to create LowHead Height RoomMeshes 
    /// </summary>
    public sealed class DrawLowHeadHeight : IUpdateWalkthrough2D, IGenerateWalkthrough2D
    {
        /// <summary>
        /// Wires a fresh entity's procedural view to a LowHeadHeightView builder and the checkers
        /// that decide rebuild or removal; OnCreateView2D must run before SetCore, which takes
        /// creator.createdView.
        /// </summary>
        ProceduralView CreateView(StateChecker isSourceModified, StateChecker isSourceDestroyed, Material appliedMaterial, AreaModule.LowHeadHeightAreaMesh areaMesh)
        {
            var entity = BaseEntity.Create();
            var view = ProceduralView.AddOrGetProceduralView(entity);

            var creator = new LowHeadHeightView(areaMesh, appliedMaterial);
            view.SetupBuilderFields(creator);
            view.SetNeedsModifyChecker(isSourceModified);
            view.SetIsDestroyedCondition(isSourceDestroyed);

            // Special initialization for LowCiling Rooms
            creator.OnCreateView2D(view);
            entity.core.SetCore(creator.createdView);

            return view;
        }

        public void Generate(W2DStructure structure)
        {
            foreach (var roomRef in structure.rooms)
            {
                structure.addedRooms.Add(roomRef.archRoom);
            }
            CreateLowHeadHeightRooms(structure.addedRooms, structure);
            // Clearing stops these rooms from being processed again by a later Update through the
            // same list.
            structure.addedRooms.Clear();
        }

        private void CreateLowHeadHeightRooms(IEnumerable<ArchRoom> newRooms, W2DStructure structure)
        {
            foreach(var room in newRooms)
            {
                if (room == null)
                {
                    continue;
                }

                if (!room.isInterior)
                {
                    continue;
                }

                if (room.IsFloorHidden())
                {
                    continue;
                }

                // A room that already has a 2D view is refreshed instead of getting a second one.
                if(room.Has2DView())
                {
                    room.RefreshLowCeiling2D();
                    continue;
                }

                var lowHead = room.ceilingAreamesh.areaDependency as AreaModule.LowHeadHeightAreaMesh;
                if (lowHead == null)
                {
                    Debug.LogWarning("Creating a Room Without LowHeadHeight behavior");
                    continue;
                }

                var floor = room.floorObj;
                // Rebuild is keyed to the floor object against modified3Ds; removal follows
                // IsRoomViewInvalid for the room.
                var view = CreateView(new IsSourceModified(floor, structure.modified3Ds), new IsRoomViewInvalid(room), HighlightFinalize.lowCeilingMaterial, lowHead);
                var gameObj = view.creator.createdView;
                structure.layers.ParentToLowHeadHeight(gameObj.transform);
                structure.proceduralViews.Add(view);
            }
        }

        public void Update(W2DStructure structure)
        {
            CreateLowHeadHeightRooms(structure.addedRooms, structure);
        }
    }
}
