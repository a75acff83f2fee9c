/*
 * Builds and owns a GameObject that shows a mesh generated from an AreaMesh's area dependency with
 * a given material. The static Create puts the component on a new GameObject and attaches a
 * ProceduralView on a new entity, wired with the source's modified and destroyed checkers. It then
 * calls the instance Create, which adds the MeshFilter and MeshRenderer and calls Refresh to build
 * the mesh. Rooms can be linked for low-ceiling or region display, and those links are handed null
 * in OnDestroy.
 */
using Walkthrough2D.AreaModule;
using UnityEngine;

namespace Walkthrough2D {

/// <summary>
/// View class for Mesh generated from 
/// - AreaMesh.
/// </summary>
public sealed class AreaMeshView : MonoBehaviour,
	ViewCreator, ViewDestroyer, ViewRefresher, ViewVisibility {

	public bool isUnusable = false;

	public ProceduralView proceduralView { get; private set; }

	public GameObject createdView { get; private set; }
	public AreaMesh areaMesh { get; private set; }

	private Material viewMaterial;
	private Mesh viewMesh;
	private MeshFilter filter;
	private MeshRenderer render2D;

	private ArchRoom _lowRoomCeiling;
	public ArchRoom lowRoomCeiling {
		get => _lowRoomCeiling;
		// Registers this view's ProceduralView with the room, so it should be set after the static
		// Create has assigned proceduralView. Otherwise a warning is logged and null is passed to
		// the room.
		set {
			_lowRoomCeiling = value;
			if(_lowRoomCeiling != null) {
				if(proceduralView == null) {
					Utils.LogWarning("ProceduralView before assigning LowRoomCeiling");
				}
				_lowRoomCeiling.SetLowCeilingView2D(proceduralView);
			}
		}
	}

	private ArchRoom _regionHighlight;
	public ArchRoom regionHighlight {
		get => _regionHighlight;
		set {
			_regionHighlight = value;
			if(_regionHighlight != null) {
				_regionHighlight.SetRoomRegionView2D(this);
			}
		}
	}

	public bool hasVisibleMesh { get; private set; }
	private AreaMeshBase meshDependency;
	/// <summary>
	/// Private, so instances come only from AddComponent in the static factory.
	/// </summary>
	private AreaMeshView() { }

	/// <summary>
	/// Returns at once on a second call, so the filter and renderer are never added twice.
	/// </summary>
	public void Create() {
		if (createdView != null) {
			return;
		}

		createdView = gameObject;
		createdView.name = GenerateViewName();
		filter = createdView.AddComponent<MeshFilter>();
		render2D = createdView.AddComponent<MeshRenderer>();
		render2D.sharedMaterial = viewMaterial;
		isVisible = true;
		Refresh();
	}

	private string GenerateViewName() {
		return (meshDependency.GetRoom() != null ?
			meshDependency.GetRoom().roomName :  "NullRoom") + "/" +
			meshDependency.GetMeshName();
	}

	public bool isVisible { get; private set; }

	public void Show(bool show) {
		if (render2D != null) {
			isVisible = render2D.enabled = show;
		}
	}

	public void Destroy() {
		if (createdView != null) {
			Destroy(createdView);
		}
		if (viewMesh != null) {
			Destroy(viewMesh);
		}
	}

	private void OnDestroy() {
		if (lowRoomCeiling != null) {
			lowRoomCeiling.SetLowCeilingView2D(null);
		}
		if(regionHighlight != null) {
			regionHighlight.SetRoomRegionView2D(null);
		}
	}

	/// <summary>
	/// The previous mesh is destroyed first. hasVisibleMesh stays false when there is no
	/// dependency, no filter, no mesh, or a mesh without a valid polygon.
	/// </summary>
	public void Refresh() {

		hasVisibleMesh = false;
		if (viewMesh != null) {
			Destroy(viewMesh);
		}

		if (meshDependency == null) {
			return;
		}
		if (filter == null) {
			return;
		}
		viewMesh = meshDependency.CreateMesh();
		hasVisibleMesh = viewMesh != null && viewMesh.HasValidPolygon();
		filter.sharedMesh = viewMesh;

	}

	/// <summary>
	/// Create an AreaMesh with a custom generation of Mesh
	/// </summary>
	/// <param name="areaMesh">Has Mesh Dependency</param>
	public static AreaMeshView Create(
		StateChecker isSourceModified,
		StateChecker isSourceDestroyed,
		Material appliedMaterial,
		AreaMesh areaMesh) {
		var proceduralView = ProceduralView.AddOrGetProceduralView(BaseEntity.Create());
		var areaMeshView = Create(areaMesh, appliedMaterial);
		areaMeshView.proceduralView = proceduralView;
		proceduralView.SetupBuilderFields(areaMeshView);
		proceduralView.SetNeedsModifyChecker(isSourceModified);
		proceduralView.SetIsDestroyedCondition(isSourceDestroyed);
		areaMeshView.Create();
		return areaMeshView;
	}

	/// <summary>
	/// Sets meshDependency before the instance Create runs, because GenerateViewName reads it to
	/// build the name.
	/// </summary>
	private static AreaMeshView Create(AreaMesh areaMesh, Material viewMaterial) {
		AreaMeshView areaMeshView = new GameObject("NoName-AreaMeshView").AddComponent<AreaMeshView>();
		areaMeshView.areaMesh = areaMesh;
		areaMeshView.meshDependency = areaMesh.areaDependency;
		areaMeshView.viewMaterial = viewMaterial;
		return areaMeshView;
	}
}

}
