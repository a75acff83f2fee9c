/*
 * Attaches the opening being created to the wall nearest the point where the click started, then
 * builds the creation data object once the opening knows its wall.
 */
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Preview;

namespace Walkthrough2D.Sketch
{
    public class SetCreatedOpeningWall : IGenerateWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            SketchStructure sketcher = structure as SketchStructure;
            OpeningHandler openingHandler = CameraController.self.openingHandler;

            // The click start screen position is turned into a world point for the nearest-wall
            // search.
            Vector3 openingHandlerStartPos = sketcher.controller.GetWorldPositionFromScreenPosition(sketcher.input.clickStartScreenPosition);
            Wall wall = sketcher.controller.GetNearestWallFromWallReferenceList(openingHandlerStartPos);

            openingHandler.createdOpening.wall = wall;
            wall.AddOpening(openingHandler.createdOpening);

            openingHandler.GenerateCreateDataObject();

        }
    }

}
