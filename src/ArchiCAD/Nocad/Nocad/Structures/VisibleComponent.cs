using UnityEngine;

namespace Walkthrough2D {

/// <summary>
/// The renderer (and mesh filter) showing an entity in a 2D view.
/// </summary>
public sealed class VisibleComponent : BaseComponent {
	public MeshFilter filter;
	public MeshRenderer meshRenderer;

	public void SetVisible(Renderer renderer) {
		meshRenderer = renderer as MeshRenderer;
		filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
	}
}

}
