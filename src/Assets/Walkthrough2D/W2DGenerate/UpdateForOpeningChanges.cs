/*
 * Finds every opening on the target's walls and makes sure the structure holds a reference for
 * each one. Update clears and refills the shared pending list, then hands it to
 * GenerateUnhandleOpenings. That method branches on whether the opening has a game object and on
 * whether it carries a window or a door. It only creates window or door references that are
 * missing.
 */
using System.Collections.Generic;

namespace Walkthrough2D
{
	public class UpdateForOpeningChanges : IUpdateWalkthrough2D
	{
		private W2DStructure structure;

		/// <summary>
		/// Cleared and refilled on each Update, so the same list is reused between calls.
		/// </summary>
		private List<Opening> unhandledOpenings = new List<Opening>();

		public void Update(W2DStructure structure)
		{
			this.structure = structure;
			if (structure != null && structure.target == null)
				return;
			unhandledOpenings.Clear();
			// Passing true also collects walls on inactive child objects.
			Wall[] sourceArray = structure.target.GetComponentsInChildren<Wall>(true);
			foreach (Wall wall in sourceArray)
			{
				foreach (Opening opening in wall.openings)
					unhandledOpenings.Add(opening);
			}
			GenerateUnhandleOpenings(unhandledOpenings);
		}

		private void GenerateUnhandleOpenings(List<Opening> openings)
		{
			int count = openings.Count;
			for (int i = 0; i < count; i++)
			{
				Opening openingToHandle = openings[i];
				if (openingToHandle.GetGameObject() == null)
				{
					EmptyOpeningReference emptyReference = null;
					int openingRefCount = structure.openings.Count;
					// The search keeps the last match, not the first.
					for (int openingRefIter = 0; openingRefIter < openingRefCount; openingRefIter++)
					{
						if (structure.openings[openingRefIter].opening == openingToHandle)
						{
							emptyReference = structure.openings[openingRefIter];
						}
					}
					// An opening without a game object must already be tracked in
					// structure.openings, or this throws.
					if (emptyReference == null)
					{
						throw new System.NotImplementedException("No Sketcher Opening Updating at the moment");
					}
				}
				else if (
					openingToHandle.GetGameObject() != null &&
					openingToHandle.window != null &&
					openingToHandle.window.type != null &&
					!openingToHandle.wall.needMeshUpdate)
				{
					// Windows are handled only once their type is set and the wall's mesh no
					// longer needs an update.
					WindowReference windowReference = null;
					int windowRefCount = structure.windows.Count;
					for (int windowRefIter = 0; windowRefIter < windowRefCount; windowRefIter++)
					{
						if (structure.windows[windowRefIter].window == openingToHandle.window)
						{
							windowReference = structure.windows[windowRefIter];
						}
					}

					if (windowReference == null)
					{
						windowReference = CreateWindowRepresentations.AddWindowReference(openingToHandle, structure);
						// A new window reference is filled in later, through a post-mesh callback,
						// rather than at once as doors are.
						CameraController.self.postRenderController.AddPostMeshCallbacks(
							() => CreateWindowRepresentations.UpdateWindowReference(windowReference)
						);
					}
				}
				else if (openingToHandle.GetGameObject() != null && openingToHandle.door != null)
				{
					DoorReference doorReference = null;
					int doorCount = structure.doors.Count;
					for (int doorIter = 0; doorIter < doorCount; doorIter++)
					{
						if (structure.doors[doorIter].door == openingToHandle.door)
						{
							doorReference = structure.doors[doorIter];
						}
					}
					if (doorReference == null)
					{
						doorReference = CreateDoorRepresentations.AddDoorReference(openingToHandle, structure);
						// Doors are updated at once, using the structure's initial camera.
						CreateDoorRepresentations.UpdateDoorReference(doorReference, structure.initialCam.unityCamera);
					}
				}
			}
		}
	}
}
