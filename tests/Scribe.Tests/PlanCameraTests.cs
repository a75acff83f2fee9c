using UnityEngine;
using UnityEngine.EventSystems;
using Walkthrough2D;
using Xunit;

// J30: a storey shown as a 2D plan after a new scene: the sketch camera frames the plan (the empty storey's default
// 20 m x 20 m bounds, then the room once the sketch mode is entered again), and the zoom buttons (UI/ZoomButtons), the
// mouse wheel and a drag zoom and pan it through the sketch's own runners (ZoomButton, SetZoomPanState,
// ApplyPanAndZoomOnCamera).
[Collection("Host")]
public class PlanCameraTests
{
    /// <summary>
    /// The corners of the 4 m x 3 m room that AppRun.Room(0, 0, 4, 3) draws below, on the floor
    /// plane y = 0.
    /// </summary>
    static readonly Vector3[] Corners = { new Vector3(0f, 0f, 0f), new Vector3(4f, 0f, 0f), new Vector3(4f, 0f, 3f), new Vector3(0f, 0f, 3f) };

    /// <summary>
    /// The bounds are inclusive, so a corner that lands exactly on a screen edge still counts as on
    /// screen.
    /// </summary>
    static bool OnScreen(Vector3 p) => p.x >= 0f && p.x <= Screen.width && p.y >= 0f && p.y <= Screen.height;

    /// <summary>
    /// A pointer down, held for the given number of frames, then up; the camera is read only 30
    /// frames after the release.
    /// </summary>
    static void Press(GameObject button, int frames)
    {
        ExecuteEvents.Execute(button, new PointerEventData(EventSystem.current), ExecuteEvents.pointerDownHandler);
        Host.Step(frames);
        ExecuteEvents.Execute(button, new PointerEventData(EventSystem.current), ExecuteEvents.pointerUpHandler);
        Host.Step(30);
    }

    static void Scroll(float delta)
    {
        Input.SetMouseScrollDelta(new Vector2(0f, delta));
        Host.Step(30);
    }

    [Fact]
    public void ThePlanCameraFramesARoomAndTheZoomButtonsWheelAndDragZoomAndPan()
    {
        AppRun.Started((cc, log) =>
        {
            Camera cam = cc.sketch.structure.mainCamera;
            // The pixel points below assume this screen; (960, 540) is its centre.
            Assert.Equal(1920, Screen.width);
            Assert.Equal(1080, Screen.height);
            // Half of 20 m is 10 m, and the 10% margin makes it 11.
            Assert.InRange(cam.orthographicSize, 10.9f, 11.1f);     // the empty storey's 20 m default bounds, 10% margin

            AppRun.Room(0f, 0f, 4f, 3f);
            Assert.All(Corners, c => Assert.True(OnScreen(cam.WorldToScreenPoint(c)), c + " is off screen"));
            QueuedPopupViews.CloseAll();    // the first run's "No Internet Connection": no zoom while a popup is up

            // the zoom buttons, shown once the plan has walls
            ZoomButton buttons = cc.sketch.zoomButton;
            Assert.True(buttons.gameObject.activeInHierarchy);
            float size = cam.orthographicSize;
            Press(buttons.transform.Find("ZoomIn").gameObject, 3);
            Assert.True(cam.orthographicSize < size * 0.9f, "zoom in: " + cam.orthographicSize);
            size = cam.orthographicSize;
            Press(buttons.transform.Find("ZoomOut").gameObject, 3);
            Assert.True(cam.orthographicSize > size * 1.1f, "zoom out: " + cam.orthographicSize);

            // the mouse wheel over the plan: up zooms in, down zooms out
            Input.SetMousePosition(new Vector3(960f, 540f, 0f));
            Host.Step(1);
            size = cam.orthographicSize;
            Scroll(1f);
            Assert.True(cam.orthographicSize < size * 0.99f, "wheel up: " + cam.orthographicSize);
            size = cam.orthographicSize;
            Scroll(-1f);
            Assert.True(cam.orthographicSize > size * 1.01f, "wheel down: " + cam.orthographicSize);

            // a drag on the empty plan pans it: the point grabbed stays under the pointer, and no wall is drawn
            Vector3 from = new Vector3(960f, 300f, 0f), to = new Vector3(1160f, 400f, 0f);
            // The depth passed is the camera's height, so the point is taken on the floor plane
            // under the camera.
            Vector3 grabbed = cam.ScreenToWorldPoint(new Vector3(from.x, from.y, cam.transform.position.y));
            Vector3 camFrom = cam.transform.position;
            Input.SetMousePosition(from);
            Input.SetMouseButton(0, true);
            Host.Step(1);
            for (int i = 1; i <= 5; i++)
            {
                Input.SetMousePosition(Vector3.Lerp(from, to, i / 5f));
                Host.Step(1);
            }
            Input.SetMouseButton(0, false);
            Host.Step(3);
            // A drag right and up moves the camera to lower x and z, by more than 1 m each way.
            Assert.True(cam.transform.position.x < camFrom.x - 1f && cam.transform.position.z < camFrom.z - 1f, "pan: " + cam.transform.position);
            Vector3 now = cam.WorldToScreenPoint(grabbed);
            // The grabbed world point must land within 2 px of the release point.
            Assert.InRange(now.x, to.x - 2f, to.x + 2f);
            Assert.InRange(now.y, to.y - 2f, to.y + 2f);
            // The drag draws no wall: the room keeps its 4 walls.
            Assert.Equal(4, cc.sketch.structure.walls.Count);

            // out of the sketch mode and back in (the toolbar's mode menu): the camera frames the room
            cc.SetSketchActive(false);
            Host.Step(5);
            cc.SetAreaActive(false);
            cc.SetPreviewActive(false);
            cc.SetSketchActive(true, false);
            cc.OnSketchMode();
            Host.Step(60);
            // Read again after re-entering the sketch mode, in case the structure now holds
            // another camera.
            cam = cc.sketch.structure.mainCamera;
            // 3.3 m / 2 = 1.65, and with the 10% margin about 1.82.
            Assert.InRange(cam.orthographicSize, 1.65f, 2f);        // the room's 3.3 m depth (walls included), 10% margin
            // The room runs from x = 0 to 4, so the framed centre is at x = 2.
            Assert.InRange(cam.transform.position.x, 1.99f, 2.01f);
            Assert.All(Corners, c => Assert.InRange(cam.WorldToScreenPoint(c).x, 0f, Screen.width));
            AppRun.NoException(log);
        }, newScene: true);
    }
}
