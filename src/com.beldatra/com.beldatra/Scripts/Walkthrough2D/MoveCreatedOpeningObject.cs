/*
 * Keeps a newly created opening following the pointer in the sketch: each Update finds the wall
 * nearest the pointer and hands the wall, side and position to the opening handler. A static
 * helper derives the same drop parameters from the first selected object instead and returns false
 * when that fails.
 */
using System;
using UnityEngine;

namespace Walkthrough2D.Sketch
{
	public class MoveCreatedOpeningObject : IUpdateWalkthrough2D
	{
		SketchStructure _sketchStructure;
		OpeningHandler _openingHandler;

		public void Update (W2DStructure structure)
		{
			_sketchStructure = structure as SketchStructure;
			_openingHandler = CameraController.self.openingHandler;
			Wall hittedWall;
			WallSide wallSide;
			Vector3 pos;
			GetOpeningDropParameter (_sketchStructure, out pos, out hittedWall, out wallSide);

			_openingHandler.FindGoodPlacementSketch (hittedWall, wallSide, pos); 
			// Both fields are cleared after use, so they hold state only during a single Update.
			_sketchStructure = null;
			_openingHandler = null;
		}

		private void GetOpeningDropParameter(SketchStructure sketch, out Vector3 worldPos, out Wall wall, out WallSide wallside)
		{
			InputState input = sketch.input;
			Vector3 screenPosition = input.clickEnd? input.clickUpScreenPosition : input.clickCurrentScreenPosition; //for some reason clickUpScreenPosition only gets the right position when full screen
			worldPos = sketch.controller.GetWorldPositionFromScreenPosition (screenPosition);
			wall = sketch.controller.GetNearestWallFromWallReferenceList(worldPos);
			// When GetSide returns null, the wall's first side is used.
			wallside = wall.GetSide(worldPos, wall.arcCentre) ?? wall.firstSide;
			//reference point should be at the height where window is centered 
			float height = _openingHandler.createData.GetDefaultWindowCenter (_openingHandler.createdOpening);
			worldPos.y = wall.transform.position.y + height;
		}

		public static bool GetSelectedDropParameter(SketchStructure sketch, out Vector3 worldPos, out Wall wall, out WallSide wallside)
		{
			// Any exception, such as an empty selection or a missing cached wall reference, is
			// logged and yields false with null wall and side and a zero position.
			try
			{
			//Selecting the Wall
			Selectable selectable = sketch.selectedObjects [0];
			worldPos = selectable.selectWorldPosition;
			wall = selectable.entity.cached.wallReference.wall;
			wallside = wall.GetSide(worldPos, wall.arcCentre) ?? wall.firstSide;
			//Final Values
			worldPos.y = wall.transform.position.y + wall.internalHeight/2f;
			return true;
			}
			catch(Exception e){
				Utils.LogError (e.Message);
				wall = null;
				wallside = null;
				worldPos = Vector3.zero;
			}
			return false;
		}
	}
}
