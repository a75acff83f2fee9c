using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static FloorsAndPartsTests;

// Objects picked up in 3D are put down again.
[Collection("Host")]
public class PickUpPutDownTests
{
    // J16/J29: a square pillar dropped from the Pillars tab in Aerial, then moved by a drag, turned by its rotation ring,
    // widened by a scale handle and by the Resize item's typed width: each change is applied, none logs "PickUp: missing
    // call to PutDown()" (the drop and the move's and ring's releases left it picked up); "abc" typed is refused;
    // Ctrl+Z undoes the typed width.
    // The selection menu, hidden while the pillar is dragged or turned, shows again after each release, so
    // its Resize opener takes a click.
    [Fact]
    public void APillarIsPutDownAfterEachChange()
    {
        NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            AppRun.Click(Toolbar.self.aerialModeButton);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            // Maps a floor point to the screen for taps and drags.
            Vector3 S(float x, float z) => cc.cam.WorldToScreenPoint(new Vector3(x, 0f, z));
            GameObject column = DragFromPanel(cc, POType.PILLARS, "pillars and beams/square pillar", S(3f, 1f));
            Host.Step(30);
            ObjectInfo info = column.GetComponent<ObjectInfo>();
            // Pressing the same button a second time closes the panel opened earlier.
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();       // the panel closed
            Host.Step(2);
            Tap(FreePointOn(cc, column));
            Host.Step(20);
            // The drag passes through intermediate points on its way from x 3 to x 2; the range
            // below allows for snapping.
            Drag(FreePointOn(cc, column), S(2.8f, 1f), S(2.5f, 1f), S(2.2f, 1f), S(2f, 1f));
            Host.Step(20);
            Assert.InRange(column.transform.position.x, 1.9f, 2.4f);
            CanvasGroup menu = SelectionMenuManager.Instance.GetComponent<CanvasGroup>();
            Assert.Equal((1f, true), (menu.alpha, menu.interactable));

            // tapped off and on, its ring dragged round by 84 degrees from the camera's side: a quarter turn
            for (int i = 0; i < 2; i++)
            {
                Tap(FreePointOn(cc, column));
                Host.Step(20);
            }
            Vector3 c = column.transform.position;
            float angle = column.transform.eulerAngles.y;
            // Eight points at 12-degree steps give 84 degrees on a 0.45 m radius. The snap makes
            // this a quarter turn, so the expected angle is (angle + 270) % 360.
            Drag(Enumerable.Range(0, 8).Select(i => cc.cam.WorldToScreenPoint(c + Quaternion.Euler(0f, -12f * i, 0f) * new Vector3(0f, 0f, -0.45f))).ToArray());
            Host.Step(5);
            Assert.Equal((angle + 270f) % 360f, column.transform.eulerAngles.y, 1);
            Assert.Equal((1f, true), (menu.alpha, menu.interactable));

            // a side's handle dragged 0.3 m outwards, then 0.5 typed as the Resize item's width
            Vector3 h = cc.scaleWidget.faces[(int)ScaleFace.Right].transform.position;
            // The handle is dragged 0.3 m outward from the widget centre, which brings the width
            // to 0.6 m.
            AppRun.Drag(h, h + (h - cc.scaleWidget.transform.position).normalized * 0.3f);
            Assert.Equal(0.6f, info.dimensions.x, 1);
            Tap(FreePointOn(cc, column));       // tapped off and on again
            Host.Step(20);
            Tap(FreePointOn(cc, column));
            Host.Step(20);
            Toggle resize = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName("Resize").openerToggle;
            resize.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            Host.Step(30);
            InputField width = Object.FindObjectsOfType<InputField>().Single(f => f.transform.parent.name == "WIDTH");
            AppRun.Type(width, "0.5");
            Host.Step(5);
            // Only the width changes; height and depth keep 2.4 and 0.3.
            Assert.Equal(new Vector3(0.5f, 2.4f, 0.3f), info.dimensions);
            AppRun.Type(width, "abc");      // refused: the width stays and the field shows it again
            Host.Step(5);
            // The field shows the kept width to two decimals.
            Assert.Equal((0.5f, "0.50"), (info.dimensions.x, width.textComponent.text));
            // One undo reverts only the typed width; the scale drag's 0.6 remains.
            AppRun.Key(KeyCode.Z, KeyCode.LeftControl);
            Assert.Equal(0.6f, info.dimensions.x, 1);
            Assert.Same(cc.currentStorey.transform, column.transform.parent);
            Assert.DoesNotContain("PickUp: missing call", log.ToString());
            AppRun.NoException(log);
        });
    }
}
