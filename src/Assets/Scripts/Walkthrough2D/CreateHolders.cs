/*
 * Builds the GameObject holder hierarchy a walkthrough needs and stores each holder on the
 * W2DStructure. Every holder goes through Add, which also records it in structure.holders, so that
 * list must exist and targetStructure must be set before the first Add. Rooms, doors, windows and
 * openings get their holders from their own reference types, which are handed the matching
 * structure lists. Walls are drawn into the wall holder only when enabled, and the layer helper is
 * built last from the finished holders.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D
{
	public class CreateHolders : IGenerateWalkthrough2D
	{
		private string _globalHolderName;
		private W2DStructure targetStructure;
		private bool willCreateWalls;
		private bool willCreateRooms;

		/// <summary>
		/// willCreateRooms is passed on to the room holder creation; willCreateWalls decides
		/// whether walls are drawn into their holder.
		/// </summary>
		public CreateHolders(string globalHolderName, bool willCreateWalls = true, bool willCreateRooms = true)
		{
			this.willCreateWalls = willCreateWalls;
			this.willCreateRooms = willCreateRooms;
			_globalHolderName = globalHolderName;
		}

		public void Generate(W2DStructure structure)
		{
            // Add reads this field, so it must be set before any holder is created.
            targetStructure = structure;
			structure.globalHolder = new GameObject(_globalHolderName);
			structure.holders = new List<GameObject>();
			structure.roomHolder = Add(RoomReference.CreateHolderAndRooms(structure.rooms, willCreateRooms));
			structure.wallGhostsHolder =  Add("WallGhosts");
			structure.wallHolder =  Add(WallReference.CreateWallHolder());
			structure.doorHolder =  Add(DoorReference.CreateDoorHolder(structure.doors));
			structure.windowHolder =  Add(WindowReference.CreateWindowHolder(structure.windows));
			structure.openingHolder =  Add(EmptyOpeningReference.CreateEmptyOpenings(structure.openings));

			structure.roomLabelHolder = Add(RoomLabel.CreateRoomNameHolder());
			structure.floorNameHolder = Add(FloorName.CreateFloorNameHolder());
			structure.widgetHolder = Add(Sketch.HandleWidget.CreateWidgetHolder());
			structure.measurementHolder = Add("MeasurementHolder");
			structure.alignmentHolder = Add("AlignmentHolder");
			structure.dimensionArrows = Add("DimensionArrows");
			structure.roomLabel3DHolder = Add(RoomLabel.CreateRoomName3DHolder());
			structure.sketchNotesHolder = Add("SketchNotes");
			structure.dimensionHolder = Add("DimensionHolder");

			if (willCreateWalls)
			{
				WallReference.DrawWalls(structure.walls, structure.wallHolder.transform);
			}
			// Layers2D is built only after every holder it receives has been assigned.
			structure.layers = new Layers2D(
					structure, 
					structure.globalHolder, 
					structure.roomHolder, 
					structure.roomLabel3DHolder, 
					structure.wallHolder,
					structure.sketchNotesHolder
				);

			structure.dimensionHolder.layer = UnityLayer.Dimension;
		}

		/// <summary>
		/// Wraps a plain named GameObject so it is recorded in structure.holders like the others.
		/// </summary>
		private GameObject Add(string name)
		{
			return Add(new GameObject(name));
		}

		private GameObject Add(GameObject holder)
		{
			targetStructure.holders.Add(holder);
			return holder;
		}
	}
}
