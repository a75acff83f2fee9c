using UnityEngine;

/// <summary>
/// Quick window insertion of the 3D view: a tap on a wall while O is held puts the first basic window type
/// at the tapped point of the wall (as a window dropped from the place-objects menu would be).
/// </summary>
public static class ArchWindowController
{
	public static void CreateOpeningOn(GameObject obj)
	{
		if (obj == null || !ApexTouch.touchEnded || !Input.GetKey(KeyCode.O))
		{
			return;
		}
		CameraController cc = CameraController.self;
		if (cc.is2DMode)
		{
			return;
		}
		WallSide side = cc.GetSelectedWallSide(cc.startHitPt, obj);
		ArchWindowTypes types = ArchWindowTypes.basicWindows;
		if (side == null || side.wall == null || types == null || types.allTypes == null || types.allTypes.Length == 0)
		{
			return;
		}

		OpeningCreateData data = OpeningHandler.CreateOpeningDataFromPath(OpeningHandler.WINDOW_FOLDER_PATH + types.allTypes[0].id);
		if (data == null)
		{
			return;
		}
		Opening opening = new Opening(side.wall);
		float openingCenter = data.GetDefaultWindowCenter(opening);
		OpeningHandler.SetOpeningPlacement(opening, data, 1f, openingCenter);
		OpeningHandler.GenerateOpening(opening, data);

		if (cc.MoveOpening(opening, side.wall, cc.startHitPt, true, false))
		{
			opening.OnCreationComplete();
			GameObject created = opening.GetGameObject();
			cc.Deselect();
			Utils.CallMethodNextFrame(() => cc.SelectTarget(created));
		}
		else
		{
			cc.RemoveObject(opening.GetGameObject(), false);
			NotificationController.ShowWithInfoIcon("The item cannot fit into the selected wall", -1f);
		}
	}
}
