using UnityEngine;

/// <summary>
/// End of a touch while an object of the place-objects menu is held at the pointer (dragged or tapped in from the menu):
/// the object is dropped where it is (removed if it is out of bounds) and the menu's selected item is reset.
/// That touch then does nothing else.
/// </summary>
public static class DropDraggable
{
    /// <summary>
    /// False when the last touch dropped a menu object
    /// </summary>
    public static bool isOtherActionAllowed = true;

    public static void DoDropAndResetMenu()
    {
        isOtherActionAllowed = true;
        CameraController cc = CameraController.self;
        if (cc == null || !cc.isDragAndDroppingPlaceObject || cc.touchingObj == null)
        {
            return;
        }

        if (cc.isObjectOutOfBounds)
        {
            cc.DropCurrentObjectIfNotSelected();
        }
        else
        {
            cc.touchingObj.SetActive(true);
            ObjectInfo objInfo = cc.touchingObj.GetComponent<ObjectInfo>();
            if (objInfo != null)
            {
                objInfo.PutDown(cc.touchingParent);
            }
            cc.DropObjectState();
        }

        if (cc.poController != null)
        {
            cc.poController.pouiHandler.ResetSelectedObject();
        }
        isOtherActionAllowed = false;
    }
}
