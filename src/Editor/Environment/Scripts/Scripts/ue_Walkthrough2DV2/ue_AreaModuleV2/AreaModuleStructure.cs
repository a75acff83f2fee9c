/*
 * Holds the shared state of the area module that the controller, generators and runners read and
 * write, including highlight bookkeeping, collider lookups and wall and opening line data.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D.AreaModule
{
	public class AreaModuleStructure : W2DStructure
	{
		internal bool isTransitioningWhileActive;
		internal bool isTransitionAnimated;
		internal bool isTransitioning;
		internal Vector3 aerialViewPos;

		internal Area2DElements elements;
		internal HighlightedAreas highlighter2D;

		internal Dictionary<Collider, AreaMesh> raycastableMeshColliders;
		internal Dictionary<Collider, OpeningSide> openingSideColliders;

		internal HashSet<RawOpening> rawOpenings;
		internal AreaEntryView shownAreaRooms;
		
		internal AreaMesh selectedElement;
		internal AreaSideBar sideBar;

		/// <summary>
		/// Filled by Area2DElements when a highlight is shown or a mesh is deselected.
		/// </summary>
		internal HashSet<AreaHighlight> hasShowHighlight;
		internal HashSet<AreaHighlight> hasHideHighlight;
		internal HashSet<AreaGroup> needEntryUpdates;

		internal List<OpeningLineList> openingViewLineList;

		internal Vectrosity.VectorLine wallLines;
		internal List<WallPointsColor> wallColors;
		internal Vectrosity.VectorLine openingLines;
		internal List<WallPointsColor> openingColors;

		internal List<Mesh> createdMesh;
		internal BuildingRegion currentRegion;

		/// <summary>
		/// Queues every alive group for an entry update; the set keeps each group once.
		/// </summary>
		internal void UpdateAllAreaTypes()
		{
			foreach (var group in MainSystem.areaGroups.aliveGroups)
			{
				needEntryUpdates.Add(group);
			}
		}
	}
}
