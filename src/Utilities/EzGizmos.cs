/*
 * Gathers debug shapes (spheres, directions, screen boundables and per-object bounds) in a
 * singleton component created on first access. Each timed shape is made through Create, which
 * records it in the shared expirables list as well as in its own collection. The expirables list
 * therefore holds every timed item, while the typed collections keep each shape's data.
 */
using System.Collections.Generic;

using UnityEngine;

public class VisualDebugger : MonoBehaviour {
    interface IExpirable {
        float remainingTime { get; set; }
    }
    class SphereDebug : IExpirable {
        internal float radius;
        internal Vector3 position;
        public float remainingTime { get; set; }
    }
    class DirectionDebug : IExpirable {
        internal Vector3 position;
        internal Vector3 direction;
        public float remainingTime { get; set; }
    }
    class BoundDebug : IExpirable {
        internal ScreenBoundable boundable;
        public float remainingTime { get; set; }
    }

	static VisualDebugger _instance;
	public static VisualDebugger instance {
		get
		{
			// The first access creates a GameObject named "EZGizmos" that carries the component.
			// Later calls return the same one.
			if(_instance == null) {
				_instance = new GameObject("EZGizmos").AddComponent<VisualDebugger>();
			}
			return _instance;
		}
    }

    /// <summary>
    /// Keyed by GameObject. A null Bounds is stored as a value, and a later Add for the same object
    /// replaces it.
    /// </summary>
    Dictionary<GameObject, Bounds?> bounds = new Dictionary<GameObject, Bounds?>();
    HashSet<SphereDebug> spheres = new HashSet<SphereDebug>();
    HashSet<DirectionDebug> directions = new HashSet<DirectionDebug>();
    Dictionary<ScreenBoundable, BoundDebug> boundables = new Dictionary<ScreenBoundable, BoundDebug>();
    List<IExpirable> expirables = new List<IExpirable>();

    /// <summary>
    /// new() lets the shape be built generically, and adding it here keeps every timed item in one
    /// list.
    /// </summary>
    T Create<T>(float remainingTime) where T : IExpirable, new() {
        var obj = new T() { remainingTime = remainingTime };
        expirables.Add(obj);
        return obj;
    }

    public void DebugSphere(float worldRadius, Vector3 worldPosition, float showTime) {
        SphereDebug data = Create<SphereDebug>(showTime);
        data.radius = worldRadius;
        data.position = worldPosition;
        spheres.Add(data);
    }

    /// <summary>
    /// Only the latest entry per boundable stays in the dictionary. An earlier entry remains in
    /// expirables.
    /// </summary>
    public void DebugBoundable(ScreenBoundable boundable, float showTime) {
        BoundDebug data = Create<BoundDebug>(showTime);
        data.boundable = boundable;

        if (boundables.ContainsKey(boundable)) boundables[boundable] = data;
        else boundables.Add(boundable, data);
    }

    public void DebugDirection(Vector3 position, Vector3 direction, float showTime) {
        DirectionDebug data = Create<DirectionDebug>(showTime);
        data.position = position;
        data.direction = direction;
        directions.Add(data);
    }

    public void Add(GameObject id, Bounds? bound) {
        if (bounds.ContainsKey(id)) bounds[id] = bound;
        else bounds.Add(id, bound);
    }

}
