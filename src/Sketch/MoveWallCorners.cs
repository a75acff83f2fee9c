/*
 * Shows an indicator over a wall's start corner when the pointer comes within 0.2 world units of
 * it, and keeps showing it after a click. Each Update re-reads the sketch, input, walls and shared
 * indicator before running DetectInput. On click end over a corner it toggles a sticky clicked
 * state; while clicked, the indicator is only repositioned on the next frame. Otherwise hovering
 * alone decides visibility. The indicator shrinks as the camera zooms out.
 */
using System.Collections.Generic;
using UnityEngine;
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
	public class MoveWallCorners : IUpdateWalkthrough2D
	{
		const float MIN_DISTANCE = 0.2f;
		/// <summary>
		/// Size bounds for the indicator, applied in UpdateCornerInidicator.
		/// </summary>
		float MIN_SIZE = 15f;
		float MAX_SIZE = 45f;
		SketchStructure sketcher;
		Camera camera { get { return sketcher.camera.unityCamera; } }
		InputState _input;
		private List<WallReference> _wallReferences;
		private WallReference _selectedWallReference;
		private V3 wallvecPosition = V3.zero;
		/// <summary>
		/// V3.one serves as the no-corner marker, so the first corner found counts as new.
		/// </summary>
		private V3 prevWallVecPosition = V3.one;
		private MoveCornerIndicator indicator;
		private bool didClick = false;
		private bool newCorner = false;

		public MoveWallCorners() {
		}

		public void Update(W2DStructure structure) {
			sketcher = structure as SketchStructure;
			indicator = MoveCornerIndicator.sharedInstance;
			_input = sketcher.input;
			_wallReferences = sketcher.walls;

			DetectInput();
		}

		void DetectInput() {
			if (_input.clickEnd) {
				var detected = IsWallCornerDetected();
				if (detected) {
					ToggleClick();
					// If the toggle turned the click on, show; if it turned off on a different
					// corner, toggle back on so the new corner stays selected; clicking the same
					// corner again hides it.
					if (didClick) {
						ShowWallCornerIndicator(detected);
                    } else {
						ShowWallCornerIndicator(detected);
						if (newCorner) {
							ToggleClick();
                        } else {
							indicator.ShowCorner(false);
                        }
                    }
				} else {
					didClick = false;
                }
            }

			if (didClick) {
				Utils.CallMethodNextFrame(() => {
					UpdateCornerInidicator();
				});
				return;
            }


			var hoveringWallCorner = IsWallCornerDetected();
			ShowWallCornerIndicator(hoveringWallCorner);

			if (hoveringWallCorner) {
				Utils.CallMethodNextFrame(() => {
					UpdateCornerInidicator();
				});
			}
		}

		void UpdateCornerInidicator() {
			V3 pos = sketcher.GetScreenClickPosition(wallvecPosition);
			indicator.SetScreenPosition(pos);

			float f = camera.orthographicSize;
			var u = 1f;
			var MAX_ORTHOGRAPHYSIZE = 15f;

			// Example: orthographicSize 8 gives (8-1)*(45/15)=21 and scale 24. A size of 1 or less
			// gives 45, and 15 gives 3, which is clamped up to 15.
			var percentage = (Mathf.Clamp(f, u, MAX_ORTHOGRAPHYSIZE) - u) * (MAX_SIZE / MAX_ORTHOGRAPHYSIZE);
			var scale = MAX_SIZE - percentage;
			scale = Mathf.Clamp(scale, MIN_SIZE, MAX_SIZE);

			indicator.SetSize(scale);
		}

        void ShowWallCornerIndicator(bool show) {
			indicator.ShowCorner(show);
			UpdateCornerInidicator();
		}

		/// <summary>
		/// Checks only the start corner of each wall's first wall vec, and the first match wins;
		/// wallvecPosition keeps the last corner examined even when none match.
		/// </summary>
		bool IsWallCornerDetected() {
			V3 worldClick = sketcher.GetWorldClickPosition(_input.clickCurrentScreenPosition);
			worldClick.y = 0;
			for (var i = 0; i < _wallReferences.Count; i++) {
				WallVec wallVec = _wallReferences[i].wall.wallVecs[0];
				if (wallVec.startJoint != null) {
					V3 vec = wallVec.offsetStartPt;
					vec.y = 0;

					wallvecPosition = vec;
					if (V3.Distance(worldClick, vec) < MIN_DISTANCE) {
						newCorner = wallvecPosition != prevWallVecPosition;
						if (newCorner) {
							_selectedWallReference = _wallReferences[i];
							prevWallVecPosition = wallvecPosition;
						}
						return true;
					}
				}
			}
			prevWallVecPosition = V3.one;
			return false;
		}

        void ToggleClick() {
			didClick = !didClick;
        }

	}
}
