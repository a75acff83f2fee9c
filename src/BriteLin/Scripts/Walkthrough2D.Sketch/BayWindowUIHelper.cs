/*
 * Shows the selected bay window's depth and width as editable rows when the BayWindow section
 * opens, and clears them when it closes. OnToggleOpen does nothing unless the handler is a
 * SelectElementFreeViewHandler and a Window with a bay window is found on or around the selected
 * object. Each row edit limits the value, writes it into the BayWindow3DBuilder and calls Rebuild.
 * Rebuild remakes the window, flags its wall for update and writes the values back into both rows.
 */
using UnityEngine;

// "BayWindow" section of the 2D selection menu: the depth and width of the selected bay window.
public static class BayWindowUIHelper
{
	/// <summary>
	/// Row keys, shared by AddRow and SetRowValue; the visible label is passed separately.
	/// </summary>
	private const string DEPTH_ROW = "Depth";
	private const string WIDTH_ROW = "Width";

	public static void OnToggleOpen(SelectElementViewHandler viewHandler)
	{
		SelectElementFreeViewHandler freeViewHandler = viewHandler as SelectElementFreeViewHandler;
		Window window = GetWindow(viewHandler);
		if (freeViewHandler == null || window == null || window.bayWindow == null)
			return;

		BayWindow3DBuilder bay = window.bayWindow;
		freeViewHandler.ClearRows();
		freeViewHandler.AddRow(DEPTH_ROW, "Depth", bay.depth, depth =>
		{
			// Depth has only a lower limit, so any value below BayWindowWidget.minDepth is raised
			// to it.
			bay.depth = Mathf.Max(BayWindowWidget.minDepth, depth);
			Rebuild(freeViewHandler, window);
		});
		freeViewHandler.AddRow(WIDTH_ROW, "Width", bay.width, width =>
		{
			// Width is held between the builder's widthMin and widthMax, e.g. a typed value above
			// widthMax becomes widthMax.
			bay.width = Mathf.Clamp(width, bay.widthMin, bay.widthMax);
			Rebuild(freeViewHandler, window);
		});
	}

	public static void OnToggleClose(SelectElementViewHandler viewHandler)
	{
		SelectElementFreeViewHandler freeViewHandler = viewHandler as SelectElementFreeViewHandler;
		if (freeViewHandler != null)
			freeViewHandler.ClearRows();
		SelectionMenuManager.Instance.selectionView.SetApplyToDropdownPanelActive(true);
	}

	private static void Rebuild(SelectElementFreeViewHandler freeViewHandler, Window window)
	{
		// The rows are refreshed after the rebuild, so they show the values the builder actually
		// holds rather than the typed ones.
		window.Create();
		window.opening.wall.NeedUpdate();
		freeViewHandler.SetRowValue(DEPTH_ROW, window.bayWindow.depth);
		freeViewHandler.SetRowValue(WIDTH_ROW, window.bayWindow.width);
	}

	private static Window GetWindow(SelectElementViewHandler viewHandler)
	{
		GameObject go = viewHandler != null ? viewHandler.GetMainObject() : null;
		if (go == null)
			return null;
		// Looks for the Window among the parents first and only then among the children.
		Window window = go.GetComponentInParent<Window>();
		return window != null ? window : go.GetComponentInChildren<Window>();
	}
}
