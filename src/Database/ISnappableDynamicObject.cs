// An object that snaps to others of its kind and passes its properties on to them (stairs, columns, beams, benches).
public interface ISnappableDynamicObject
{
	void ApplyGeometryUpdate();
	void SendPropertiesToConnectedObjects();
	bool HasPreviouslySelected();
	void InheritProperties();
}
