/*
 * Sorts every MeshRenderer under the structure's target into wall references and room references.
 * A "Sketch" mode sets CameraController.self.modeStatus to 1 and "Area" sets it to 5; any other
 * mode, including the default empty string, leaves it unchanged. The wall test runs first, so an
 * object that passes both tests becomes a wall only. A null wall reference is skipped, but room
 * references are added without a check.
 */
using UnityEngine;

namespace Walkthrough2D
{
	public class GetSurfaceReferences : IGenerateWalkthrough2D
    {
		private string _mode;
        public GetSurfaceReferences(string mode = "")
        {
			_mode = mode;
        }

        public void Generate(W2DStructure structure)
        {
            if (structure.target == null) {
                return;
			}

			if (_mode == "Sketch") {
				CameraController.self.modeStatus = 1;
			} else if (_mode == "Area") {
				CameraController.self.modeStatus = 5;
			}

            MeshRenderer[] allSketchMeshRenderer = structure.target.GetComponentsInChildren<MeshRenderer>();
            foreach(MeshRenderer renderer in allSketchMeshRenderer)
            {
				GameObject renderObj = renderer.gameObject;
                if (WallReference.IsValidWall(renderObj))
                {
                    Wall sketcherWall = renderObj.GetComponent<Wall>();
					WallReference wallRef = WallReference.Create(sketcherWall);
					if (wallRef != null) {
						structure.walls.Add(wallRef);
					}
                }
                else if (RoomReference.IsValidFloor(renderObj))
                {
                    RoomReference roomRef = RoomReference.Create(renderer);
                    structure.rooms.Add(roomRef);
                }
            }
        }
    }
}
