using UnityEngine;

// Helpers of selection objects.
public static class ISelectionObjectExtensions
{
	// Selects the object's selection GameObject in the scene (without calling back the selection menu), or deselects it.
	public static void DefaultSelect(this ISpecialSelectionObject obj, bool flag)
	{
		SelectGameObject(obj.selectionObjectGO, flag);
	}

	internal static void SelectGameObject(GameObject go, bool flag)
	{
		CameraController cc = CameraController.self;
		if (cc == null || go == null)
			return;
		if (flag)
			cc.Select(go, null, true, false);
		else if (cc.selectedObj == go)
			cc.Deselect();
	}
}
