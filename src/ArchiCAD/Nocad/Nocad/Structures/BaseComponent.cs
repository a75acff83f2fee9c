namespace Walkthrough2D {

/// <summary>
/// Base of every component of a 2D entity (BaseEntity).
/// </summary>
public abstract class BaseComponent {
	/// <summary>
	/// The entity holding this component (set when added to it).
	/// </summary>
	public BaseEntity entity { get; internal set; }

	public static T Create<T>(BaseEntity entity) where T : BaseComponent, new() {
		return entity.AddComponent<T>();
	}
}

}
