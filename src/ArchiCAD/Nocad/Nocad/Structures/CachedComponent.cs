/*
 * Groups references to the components that make up one scene entity, so they can be read from a
 * single holder. SetCore pairs the entity's GameObject with its Transform.
 */
using UnityEngine;

namespace Walkthrough2D {

/// <summary>
/// Components used by single entity
/// </summary>
internal class CachedComponent : BaseComponent {
	public CoreComponent core;
	public VisibleComponent visible;
	public Selectable selectable;
	public WallReference wallReference;
	public RawOpening rawOpening2D;
	public OpeningLineList lines;
	public EmptyOpeningReference openingReference;
	public DoorReference doorReference;
	public RoomReference roomReference;
	public WindowReference windowReference;
	public RoomLabel roomLabelReference;
	public FloorName floorNameReference;
	public UserReference userReference;
	public ObjectReference objectReference;
	public StoreyReference storeyReference;
	public ProceduralView proceduralView;
	public RoomLabelBase labelReference;
	public ImageReference imageReference;
	public Note note;
};

public sealed class CoreComponent : BaseComponent {
	public Transform transform;
	public GameObject gameObject;
};

internal static class BasicExtension {
	/// <summary>
	/// Passing null clears both fields instead of reading a transform from a missing object.
	/// </summary>
	public static void SetCore(this CoreComponent component, GameObject gameObject) {
		component.gameObject = gameObject;
		component.transform = gameObject != null ? gameObject.transform : null;
	}
}

}
