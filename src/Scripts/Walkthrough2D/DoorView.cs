/*
 * Builds and redraws the 2D plan drawing of doors using Vectrosity lines. Generate names each door
 * reference and calls UpdateDoorReference, which destroys earlier lines and children, adds the
 * opening and architrave lines, captures the door panels in a set pose, then adds type-specific
 * parts: swing arcs and jambs for single and double doors, a cavity line for sliding doors and a
 * dashed outline for garage doors. Redraw then draws every collected line against the given camera
 * and re-parents it under the door. AddDoorReference registers new doors on the structure.
 */
using System.Collections.Generic;
using Vectrosity;
using UnityEngine;
using SimpleJSON;
using System;

namespace Walkthrough2D
{
	internal class CreateDoorRepresentations : IGenerateWalkthrough2D
	{
		private W2DStructure _structure;
		public const float DOOR_OFFSET = 0.05f;
		public const float HIGHLIGHT_OFFSET = 0.1f;

		public const float DOOR_ANGLE = 40f;

		public void Generate(W2DStructure structure)
		{
			_structure = structure;
			// Lines are drawn against the structure's initial camera, set as Vectrosity's 3D
			// camera before any line is built.
			var cam = structure.initialCam.unityCamera;
            VectorLine.SetCamera3D(cam);
            List<DoorReference> doorRefs = structure.doors;
            var length = doorRefs.Count;

			for (int i = 0; i < length; i++)
			{
				var doorRef = doorRefs[i];

				doorRef.entity.core.gameObject.name = "DoorRef_" + i;
				UpdateDoorReference(doorRef, cam);
			}
			_structure = null;
		}

		/// <summary>
		/// A shared scratch list, cleared on every panel build; each door gets its own array copy
		/// through ToArray, so later builds leave earlier doors' panels intact.
		/// </summary>
		private static List<PanelDraw> createdPanels = new List<PanelDraw>();

		// Public	// 
		public static DoorReference AddDoorReference(Opening opening, W2DStructure structure)
		{
			// Logs and returns null when there is no opening or door; callers must handle the
			// null.
			if (opening == null || opening.door == null)
			{
                Debug.LogError("Either opening or door is null, cannot add reference");
                return null;
			}

			var doorRef = DoorReference.Create(opening.door, structure);
			structure.doors.Add(doorRef);

			return doorRef;
		}

		public static void UpdateDoorReference(DoorReference doorRef, Camera cam)
		{
			// Old lines and child objects are removed first, so calling this again on the same
			// door rebuilds it rather than stacking duplicates.
			doorRef.DestroyLines();
			Utils.DestroyChildren(doorRef.GetGameObject());
			var parent = doorRef.GetTransform();
			// Central bifold doors also show the opening itself as two dashed lines.
			if (doorRef.door.type == Door.Type.BifoldCentral)
			{
				var lines = CreateEmptyOpeningRepresentation.CreateOpeningLines(doorRef.door.opening, 2);
				if (lines != null)
				{
					for (int i = 0; i < lines.Count; i++)
					{
						var line = lines[i];
						line.name = "DoorOpening";
						line.texture = CreateEmptyOpeningRepresentation.dashTexture;
						line.textureScale = 8;
						doorRef.AddLines(line);
						line.rectTransform.SetParent(parent);
					}
					doorRef.openingLines = lines;
				}
			}

			// Architrave lines are left out in area mode.
			if(!CameraController.self.areaMode)
			{
				var architrave = CreateEmptyOpeningRepresentation.CreateArchitraveLine(doorRef.door.opening, DOOR_OFFSET);

				if (architrave != null)
				{
					architrave.name = "Architraves";
					doorRef.architraveView2D = architrave;
					doorRef.AddLines(architrave);
					architrave.rectTransform.SetParent(parent);
				}
			}

			// Panels are enclosed in an object against deforming it when animated.
			var doorPanelHolder = GenerateDoorPanelsRepresentation(doorRef);
			doorPanelHolder.transform.SetParent(parent);

			var panels = doorRef.panels;
			// Other door types get only the panels and common lines; no extra swing, cavity or
			// garage parts are added.
			switch (doorRef.doorType)
			{
				case Door.Type.Garage:
					SetUpGarageDoor(doorRef);
					break;
				case Door.Type.Single:
				case Door.Type.Double:
					foreach (var panel in panels)
					{
						panel.AddSwingLine(false);
						doorRef.AddVisibleLine(panel.curveLine);
					}
					// A double door gets a second, mirrored swing arc on its last panel.
					if (doorRef.doorType == Door.Type.Double)
						SetUpDoubleSwings(doorRef);
					doorRef.DrawDoorJams(parent, cam);
					break;
				case Door.Type.SlideCavity:
					SetUpSlideCavity(doorRef);
					break;
			}

			if (doorRef.line != null)
			{
				doorRef.AddLines(doorRef.line);
			}
			Redraw(doorRef, cam);

			// The panel holder sits half a unit above the door's origin on the local y axis.
			doorPanelHolder.transform.localPosition = new Vector3(0f, 0.5f, 0f);
		}



		/// <summary>
		/// Draws a slide cavity as a thick white line running from the hinge end away from the
		/// door, one opening length long, into the wall. For ends (0,0,0) and (1,0,0) with the
		/// hinge at the start the line runs from 0 to -1 on x; with the hinge at the end it runs
		/// from 2 back to 1.
		/// </summary>
		public static VectorLine GenerateCavity(DoorReference doorRef)
		{
			Vector3 first;
			Vector3 last;
			doorRef.opening.GetWorldEndPoints(out first, out last);
			List<Vector3> linePoints = new List<Vector3>();

			Wall wall = doorRef.opening.wall;
			var cavityHeight = wall.transform.localPosition.y + 0.35f;
			// The cavity is the door thickness plus 0.06 but at most 60% of the wall: a 0.04 door
			// in a 0.1 wall gives 0.10, capped to 0.06, then scaled by the plan scale factor.
			var cavityThickness = (doorRef.door.doorThickness + 0.06f);
			const float WALL_RATIO = 0.6f;
			if (cavityThickness > wall.thickness * WALL_RATIO)
			{
				cavityThickness = wall.thickness * WALL_RATIO;
			}

			cavityThickness *= CameraController.self.w2dScaleFactor;

			var directionToDoor = last - first;
			if (doorRef.door.hingeAtStart)
			{
				last = first - directionToDoor;
			}
			else
			{
				first = last + directionToDoor;
			}

			linePoints.Add(new Vector3(first.x, cavityHeight, first.z));
			linePoints.Add(new Vector3(last.x, cavityHeight, last.z));
			var cavity = new VectorLine("CavityLine", linePoints, cavityThickness);
			cavity.color = Color.white;
			cavity.Draw3D();

			cavity.rectTransform.SetParent(doorRef.entity.core.transform);
			doorRef.line = cavity;
			return cavity;
		}

		/// <summary>
		/// Builds, without drawing, a dashed closed outline of a garage door's swept area. Both
		/// opening ends are pushed half the wall thickness along the door's extend direction, then
		/// extended by the door height; the five points trace the rectangle and return to the
		/// start.
		/// </summary>
		public static VectorLine GenerateGarageDoorRepresentation(Door door)
		{
			Vector3 first;
			Vector3 last;
			List<Vector3> linePoints = new List<Vector3>();

			door.opening.GetWorldEndPoints(out first, out last);

			const float LINE_WIDTH = 0.04f;

			Vector3 openSideVector = door.GetDoorWallExtendDirection();

			var height = door.GetHeight();
			var doorThickness = (door.opening.wall.thickness / 2f);

			first = first + (doorThickness * openSideVector);
			last = last + (doorThickness * openSideVector);

			Vector3 thirdPoint = first + openSideVector * height;
			Vector3 fourthPoint = last + openSideVector * height;

            linePoints.Add(first);
			linePoints.Add(last);
			linePoints.Add(fourthPoint);
			linePoints.Add(thirdPoint);
			linePoints.Add(first);

			var lineColor = MainSystem.userPrefs.defaultWallLineColour;
			float lineWidth = LINE_WIDTH * CameraController.self.w2dScaleFactor;
			var garageLine = new VectorLine("Garage", linePoints, lineWidth, LineType.Continuous)
			{
				texture = CreateEmptyOpeningRepresentation.dashTexture,
				textureScale = 8,
				color = lineColor
			};
			return garageLine;
		}

		/// <summary>
		/// Poses the door to capture its panel outlines, then restores it. The door is closed
		/// first, then opened to 40 degrees for double and bifold doors or to its own open value
		/// for the rest; one PanelDraw per panel is made in that pose, and the door is set back to
		/// open or closed to match isOpen.
		/// </summary>
		public static GameObject GenerateDoorPanelsRepresentation(DoorReference doorRef)
		{
            var holder = new GameObject("DoorPanels");
			var door = doorRef.door;
			door.Create();
            var type = door.type;

            door.SetAngle(door.GetClosedValue());  // Make sure door is closed first	
            const float gizmoOpenValue = 40f;
            var openValue = (type == Door.Type.Double
                                || type == Door.Type.Bifold)
                                    ? gizmoOpenValue
                                    : door.GetOpenValue(); // Using hardcoded 40 degrees open for double and bifold doors
            door.SetAngle(openValue);
            Panel[] panels = door.gameObject.GetComponentsInChildren<Panel>();
			createdPanels.Clear();
			for (int i = 0; i < panels.Length; i++)
			{
				var framedraw = PanelDraw.Create(panels[i]);
				framedraw.holder.transform.SetParent(holder.transform);
				createdPanels.Add(framedraw);
				doorRef.AddVisibleLine(framedraw.panelLine);
			}
			doorRef.panels = createdPanels.ToArray();
			if (door.isOpen)
            {
                door.SetAngle(door.GetOpenValue());
            }
            else
            {
                door.SetAngle(door.GetClosedValue());
            }
			doorRef.panelHolder = holder;
			return holder;
		}

		// Private	//

		private static void SetUpDoubleSwings(DoorReference doorRef)
		{
			// Uses the last panel, so the door must have at least one panel.
			var panelLength = doorRef.panels.Length;
			var panel = doorRef.panels[panelLength - 1];

            panel.AddSwingLine(true);
			doorRef.AddVisibleLine(panel.curveLine);
		}

		private static void SetUpSlideCavity(DoorReference doorRef)
		{
			var line = GenerateCavity(doorRef);
			var doorTransform = doorRef.entity.GetTransform();
			line.rectTransform.SetParent(doorTransform);
			line.rectTransform.localScale = Vector3.one;
			doorRef.line = line;

			doorRef.AddVisibleLine(line);
		}

		private static void SetUpGarageDoor(DoorReference doorRef)
		{
			foreach (var panelDraw in doorRef.panels)
			{
				// Garage panels are hidden; the dashed outline replaces them.
				panelDraw.gameObject.SetActive(false);
			}
			var line = GenerateGarageDoorRepresentation(doorRef.door);
			var doorTransform = doorRef.entity.GetTransform();
			line.rectTransform.SetParent(doorTransform);
			line.rectTransform.localScale = Vector3.one;
			CameraController.door = doorRef.door;
			doorRef.line = line;

			doorRef.AddVisibleLine(line);
		}

		private static void Redraw(DoorReference doorRef, Camera cam)
		{
			var doorType = doorRef.doorType;
			var openingLines = doorRef.openingLines;
			var architrave = doorRef.architraveView2D;

			// Switches Vectrosity's 3D camera only when a camera is given and differs from the
			// current one.
			if (cam != null && VectorLine.Camera3D != cam)
			{
				VectorLine.SetCamera3D(cam);
			}

			if (doorType == Door.Type.SlideCavity)
			{
				RedrawCavity(doorRef);
			}
			else if (doorType == Door.Type.Garage)
			{
				RedrawGarageDoor(doorRef);
			}

			RedrawDoorPanels(doorRef, cam);

			// After each Draw3D the line is re-parented under the door and moved to its local
			// origin.
			if (openingLines != null)
			{
				for (int i = 0; i < openingLines.Count; i++)
				{
					var line = openingLines[i];
					line.Draw3D();
					line.rectTransform.SetParent(doorRef.GetTransform());
					line.rectTransform.localPosition = Vector3.zero;
				}
			}

			if (architrave != null)
			{
				architrave.Draw3D();
				if(architrave.rectTransform != null)
				{
					architrave.rectTransform.SetParent(doorRef.GetTransform());
					architrave.rectTransform.localPosition = Vector3.zero;
				}
			}
		}

		/// <summary>
		/// Each panel is drawn under the door's panel holder and placed at that holder's origin.
		/// </summary>
		private static void RedrawDoorPanels(DoorReference doorRef, Camera cam)
		{
			foreach (var panel in doorRef.panels)
			{
				panel.holder.transform.SetParent(doorRef.panelHolder.transform);
				panel.RedrawLines(cam);
                panel.holder.transform.localPosition = Vector3.zero;
            }
		}

		/// <summary>
		/// Draws the cavity line only if one was built, then attaches it at the door core's origin.
		/// </summary>
		private static void RedrawCavity(DoorReference doorRef)
		{
			if (doorRef.line != null)
			{
				var parentTransform = doorRef.entity.core.transform;
				var vectrosityline = doorRef.line;
				vectrosityline.Draw3D();
				vectrosityline.rectTransform.SetParent(parentTransform);
				vectrosityline.rectTransform.localPosition = Vector3.zero;
			}
		}

		/// <summary>
		/// Same steps as the cavity redraw, for the garage outline stored in the same line field.
		/// </summary>
		private static void RedrawGarageDoor(DoorReference doorRef)
		{
			if (doorRef.line != null)
			{
				var parentTransform = doorRef.entity.core.transform;
				var vectrosityline = doorRef.line;
				vectrosityline.Draw3D();
				vectrosityline.rectTransform.SetParent(parentTransform);
				vectrosityline.rectTransform.localPosition = Vector3.zero;
			}
		}
	}

}
