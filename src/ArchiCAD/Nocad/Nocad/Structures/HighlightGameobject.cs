/*
 * Shows or hides a room's highlight together with the highlights of its walls, recording the
 * current state in isHighlighted.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D {

public sealed class HighlightRoom : IHighlight {
	HighlightGameobject target;
	Transform targetTransform;
	List<HighlightGameobject> wallHighlights;

	public bool isHighlighted { get; private set; }
	/// <summary>
	/// Each wall highlight uses the given material, which may be null, while the room itself uses
	/// the transparent sketch highlight material.
	/// </summary>
	internal HighlightRoom(GameObject go, List<WallReference> walls, Material highlightMaterial = null) {
		wallHighlights = new List<HighlightGameobject>();
		for (int i = 0; i < walls.Count; i++) {
			wallHighlights.Add(new HighlightGameobject(walls[i].createdWall, highlightMaterial));
		}
		target = new HighlightGameobject(go, HighlightFinalize.sketchHighlightMaterialTransparent);
	}

	public void Hide() {
		isHighlighted = false;
		target.Hide();
		for (int i = 0; i < wallHighlights.Count; i++) {
			wallHighlights[i].Hide();
		}
	}

	public void Show() {
		isHighlighted = true;
		target.Show();
		for (int i = 0; i < wallHighlights.Count; i++) {
			wallHighlights[i].Show();
		}
	}
}

}
