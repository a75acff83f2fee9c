/*
 * Fills the free view handler with rows for the selected wall's start height, end height and
 * thickness. Each row's callback applies the new value to the walls that the current apply-to
 * scope covers, then reads the selected wall again to refresh the rows and thickness icons.
 * Closing clears the rows and the main object, and changing the scope refreshes the values.
 */
using UnityEngine;

// Callbacks of the selection menu's free view handlers ("WallResize": the selected wall's heights and thickness).
public class SelectElementFreeDelegatesHandler
{
	private const string START_HEIGHT_ROW = "StartHeight";
	private const string END_HEIGHT_ROW = "EndHeight";

	public static void OnWallResizeOpen(SelectElementViewHandler viewHandler)
	{
		SelectElementFreeViewHandler freeViewHandler = viewHandler as SelectElementFreeViewHandler;
		// The handler must be a free view handler and its main object must have a Wall, or nothing
		// is built.
		Wall wall = GetWall(viewHandler);
		if (freeViewHandler == null || wall == null)
			return;

		CameraController cc = CameraController.self;
		freeViewHandler.ClearRows();
		freeViewHandler.AddRow(START_HEIGHT_ROW, "Height A", wall.startHeight, height =>
		{
			// cc.mApplyTo is read when the value changes, so a scope chosen after opening still
			// applies.
			cc.ApplyToStartHeight(cc.mApplyTo, wall, height);
			RefreshValues(freeViewHandler, wall);
		});
		freeViewHandler.AddRow(END_HEIGHT_ROW, "Height B", wall.endHeight, height =>
		{
			cc.ApplyToEndHeight(cc.mApplyTo, wall, height);
			RefreshValues(freeViewHandler, wall);
		});
		freeViewHandler.AddRow(SelectElementFreeViewHandler.THICKNESS_ROW, "Thickness", wall.thickness, thickness =>
		{
			// Each object in the scope that has a Wall gets the new thickness; other objects are
			// skipped.
			foreach (GameObject go in new FindSimilarGameobject().Find(cc.mApplyTo, wall.gameObject))
			{
				Wall similar = go.GetComponent<Wall>();
				if (similar != null)
					similar.SetThickness(thickness, AnchorSide.Auto, true, true);
			}
			// The rows are re-read from the selected wall, so they show the values it actually
			// ended up with.
			RefreshValues(freeViewHandler, wall);
		});
		freeViewHandler.UpdateWallThicknessIcons(wall);
	}

	public static void OnWallResizeClose(SelectElementViewHandler viewHandler)
	{
		SelectElementFreeViewHandler freeViewHandler = viewHandler as SelectElementFreeViewHandler;
		if (freeViewHandler != null)
			freeViewHandler.ClearRows();
		viewHandler.SetMainObject(null);
	}

	// The apply-to scope changed: highlight the walls it covers and show the selected wall's values again.
	public static void OnWallResizeApplyToChange(SelectElementViewHandler viewHandler)
	{
		Wall wall = GetWall(viewHandler);
		if (wall == null)
			return;
		CameraController.sceneHighlighter.HighlightSimilarObjects(false);
		RefreshValues(viewHandler as SelectElementFreeViewHandler, wall);
	}

	private static void RefreshValues(SelectElementFreeViewHandler freeViewHandler, Wall wall)
	{
		// Only the height rows are set here; thickness is shown through the icons.
		if (freeViewHandler == null)
			return;
		freeViewHandler.SetRowValue(START_HEIGHT_ROW, wall.startHeight);
		freeViewHandler.SetRowValue(END_HEIGHT_ROW, wall.endHeight);
		freeViewHandler.UpdateWallThicknessIcons(wall);
	}

	private static Wall GetWall(SelectElementViewHandler viewHandler)
	{
		GameObject go = viewHandler != null ? viewHandler.GetMainObject() : null;
		return go != null ? go.GetComponent<Wall>() : null;
	}
}
