using UnityEngine;

// Callbacks of the selection menu's apply-to view handlers.
public class SelectElementApplyToDelegatesHandler
{
	// Closing the stairs' "Support" section: the support stops standing out and the stairs are shown as they are now.
	public static void OnStairSupportClose(SelectElementViewHandler viewHandler)
	{
		if (viewHandler == null)
			return;
		viewHandler.HighlightSelectionProperty(false);
		viewHandler.SelectSelectionProperty(false);
		viewHandler.SetISelectionObject(null);

		GameObject go = viewHandler.GetGameObject();
		Stairs stairs = go != null ? go.GetComponentInParent<Stairs>() : null;
		if (stairs != null)
			stairs.RequestGeometryUpdate();
	}
}
