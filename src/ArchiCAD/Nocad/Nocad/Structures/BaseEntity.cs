using System.Collections.Generic;

namespace Walkthrough2D {

/// <summary>
/// Entity of the 2D views: a bag of components (BaseComponent), with its scene object (core)
/// and its quick references to the usual components (cached).
/// Every live entity is registered until it is destroyed or purged.
/// </summary>
public sealed class BaseEntity {
	private static readonly List<BaseEntity> entities = new List<BaseEntity>();

	private readonly List<BaseComponent> components = new List<BaseComponent>();

	public CoreComponent core { get; private set; }
	internal CachedComponent cached { get; private set; }

	private BaseEntity() {
	}

	#region Entity Lifetime

	public static BaseEntity Create() {
		var entity = new BaseEntity();
		entity.core = entity.AddComponent<CoreComponent>();
		entity.cached = entity.AddComponent<CachedComponent>();
		entity.cached.core = entity.core;
		entities.Add(entity);
		return entity;
	}

	/// <summary>
	/// Unregisters the entity: it is no longer found among the live entities.
	/// Its components stay readable; its scene object (core) is left to the caller.
	/// </summary>
	public static void DestroyEntity(BaseEntity entity) {
		if (entity != null) {
			entities.Remove(entity);
		}
	}

	/// <summary>
	/// Destroys every registered entity.
	/// </summary>
	public static void Purge() {
		entities.Clear();
	}

	#endregion

	#region Components

	public static T AddComponent<T>(BaseEntity entity) where T : BaseComponent, new() {
		return entity.AddComponent<T>();
	}

	public static T GetComponent<T>(BaseEntity entity) where T : BaseComponent {
		return entity != null ? entity.GetComponent<T>() : null;
	}

	public static void RemoveComponent<T>(BaseEntity entity) where T : BaseComponent {
		if (entity != null) {
			entity.RemoveComponent<T>();
		}
	}

	/// <summary>
	/// Components of type T of every live entity.
	/// </summary>
	public static List<T> FindEntitiesWithComponent<T>() where T : BaseComponent {
		var found = new List<T>();
		for (int i = 0; i < entities.Count; i++) {
			var component = entities[i].GetComponent<T>();
			if (component != null) {
				found.Add(component);
			}
		}
		return found;
	}

	public T AddComponent<T>() where T : BaseComponent, new() {
		var component = new T();
		component.entity = this;
		components.Add(component);
		return component;
	}

	public T GetComponent<T>() where T : BaseComponent {
		for (int i = 0; i < components.Count; i++) {
			var component = components[i] as T;
			if (component != null) {
				return component;
			}
		}
		return null;
	}

	public T GetOrAddComponent<T>() where T : BaseComponent, new() {
		return GetComponent<T>() ?? AddComponent<T>();
	}

	public ProceduralView AddOrGetProceduralView() {
		return ProceduralView.AddOrGetProceduralView(this);
	}

	public void RemoveComponent<T>() where T : BaseComponent {
		var component = GetComponent<T>();
		if (component == null || component == core || component == cached) {
			return;
		}
		components.Remove(component);
	}

	#endregion
}

}
