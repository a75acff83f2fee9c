/*
 * Rebuilds the 2D representation of each window reference. Generate names each window's object by
 * its index and skips windows with a bay floor when the structure is an AreaModuleStructure. It
 * then rebuilds each remaining window at once, or queues the rebuild as a post-mesh callback when
 * the constructor's delay flag is true. AddWindowReference creates and registers new references.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D
{
	class CreateWindowRepresentations : IGenerateWalkthrough2D
	{
		private W2DStructure _structure;

		private bool _delay = true;

		public CreateWindowRepresentations(bool delay = true)
		{
			_delay = delay;
		}

		public void Generate(W2DStructure structure)
		{
			_structure = structure;
			VectorLine.SetCamera3D (structure.initialCam.unityCamera);

			List<WindowReference> windows = _structure.windows;
			int numOfWindowRef = windows.Count;
			bool isMinimap = structure is AreaModule.AreaModuleStructure;
			for (int i = 0; i < numOfWindowRef; i++)
			{
				WindowReference windowRef = windows[i];
				windowRef.GetGameObject().name = "WindowRef_" + i;
				if (windowRef.window.opening.HasBayFloor && isMinimap) {
					continue;
				}

				// windowRef is declared inside the loop, so each queued lambda captures its own
				// window rather than the last one.
				if (_delay) {
					CameraController.self.postRenderController.AddPostMeshCallbacks (
						() => {
							UpdateWindowReference (windowRef);
						}
					);
				} else {
					UpdateWindowReference (windowRef);
				}
			}
		}

		public static WindowReference AddWindowReference(Opening opening, W2DStructure structure)
		{
			// Logs an error and returns null rather than registering a reference with no window.
			if (opening == null || opening.window == null) {
				Debug.LogError ("Either opening or window is null, cannot add reference");
				return null;
			}

			WindowReference windowRef = WindowReference.Create (opening.window, structure.windowHolder.transform, structure.camera.unityCamera);
			structure.windows.Add(windowRef);

			return windowRef;
		}

		/// <summary>
		/// Refreshes the panel data first so the rebuilt builder output reflects it, then clears
		/// the old builder output and child objects before creating new ones.
		/// </summary>
		public static void UpdateWindowReference(WindowReference windowReference) {
			windowReference.window.UpdatesPanelData ();
			windowReference.builder2D.Destroy ();

			windowReference.GetGameObject().DestroyChildren();

			windowReference.builder2D.Create ();
		}
	}
}
