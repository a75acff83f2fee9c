using System.Linq;
using UnityEngine;
using Xunit;
using static PlanSketchEditTests;

// Objects in the plan moved by their body and turned by their ring.
[Collection("Host")]
public class PlanMoveAndTurnTests
{
    // J29: Site > New as a guest, a room drawn; the straight stair and a sofa dropped in Aerial, a square pillar dropped
    // on the plan. In the plan each is moved by its body (the ring is touched on its band only) and turned by its ring.
    [Fact]
    public void ObjectsAreMovedByTheirBodyAndTurnedByTheirRing()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            DrawRoom(cc);
            AppRun.Click(Toolbar.self.aerialModeButton);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            // The sofa and the stair are dropped in Aerial, so their screen points come from
            // cc.cam and not from the plan camera.
            GameObject sofa = FloorsAndPartsTests.DragFromPanel(cc, POType.FURNITURE, "furniture/sofa", cc.cam.WorldToScreenPoint(new Vector3(2.5f, 0f, 2.2f)));
            GameObject stairs = FloorsAndPartsTests.DragFromPanel(cc, POType.STAIRS, "stairs/straight stair", cc.cam.WorldToScreenPoint(new Vector3(2f, 0f, 0.7f)));
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(30);
            AppRun.Click(Toolbar.self.sketchModeButton);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            // The pillar is dropped in the sketch, through the plan camera.
            FloorsAndPartsTests.DragFromPanel(cc, POType.PILLARS, "pillars and beams/square pillar", Screen(cc, new Vector3(0.7f, 0f, 2.3f)));
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(10);
            // The pillar is looked up by its name on the current storey; Single fails the test if
            // there is not exactly one.
            GameObject pillar = cc.currentStorey.GetComponentsInChildren<ObjectInfo>().Single(o => o.name == "Square pillar").gameObject;
            foreach (GameObject o in new[] { pillar, sofa, stairs })
                MoveAndTurn(cc, o);
            AppRun.NoException(log);
        });
    }

    // In the plan the object is tapped (after a tap off the plan's objects), pressed at its centre and dragged 0.3 m east
    // and 0.2 m north (it moves there, unturned), then its ring pressed and dragged a quarter round (it turns where it
    // stands); Ctrl+Z turns it back.
    internal static void MoveAndTurn(CameraController cc, GameObject o)
    {
        Vector3 p = o.transform.position;
        float angle = o.transform.eulerAngles.y;
        // The tap off the objects first keeps an earlier selection from taking the press.
        Tap(Screen(cc, new Vector3(-2f, 0f, -2f)));      // off the plan's objects, then on this one
        Tap(Screen(cc, p));
        Host.Step(10);
        Drag(cc, p, p + new Vector3(0.3f, 0f, 0.2f));
        // The move must leave the angle as it was.
        Assert.Equal((p.x + 0.3f, p.z + 0.2f, angle), (o.transform.position.x, o.transform.position.z, o.transform.eulerAngles.y), new Near());

        // the middle of the ring's band, which runs from the object's half diagonal out by the ring's width
        p = o.transform.position;
        Vector3 half = o.GetComponent<ObjectInfo>().dimensions / 2f;
        // For example, a 1 m x 1 m footprint gives 0.707 m plus half the ring width.
        float r = new Vector2(half.x, half.z).magnitude + cc.rotationWidget.GetComponent<RotationWidget>().ringWidth / 2f;
        // Seven points 15° apart trace 0° to 90° round the object, starting due south (-z) at
        // radius r.
        Drag(cc, Enumerable.Range(0, 7).Select(i => p + Quaternion.Euler(0f, 15f * i, 0f) * new Vector3(0f, 0f, -r)).ToArray());
        // % 360 keeps the expected angle in eulerAngles' range; Near compares angles with
        // DeltaAngle in any case.
        Assert.Equal((p.x, p.z, (angle + 90f) % 360f), (o.transform.position.x, o.transform.position.z, o.transform.eulerAngles.y), new Near());
        AppRun.Key(KeyCode.Z, KeyCode.LeftControl);
        // A precision of 0 compares the angles to a whole degree.
        Assert.Equal(angle, o.transform.eulerAngles.y, 0);
    }

    /// <summary>
    /// The tolerances are 5 cm on x and z and 3° on the angle, with wrap-around.
    /// </summary>
    class Near : System.Collections.Generic.IEqualityComparer<(float, float, float)>
    {
        public bool Equals((float, float, float) a, (float, float, float) b) =>
            Mathf.Abs(a.Item1 - b.Item1) < 0.05f && Mathf.Abs(a.Item2 - b.Item2) < 0.05f && Mathf.Abs(Mathf.DeltaAngle(a.Item3, b.Item3)) < 3f;
        /// <summary>
        /// A constant hash, so that two tuples within tolerance never differ by hash; equality
        /// rests on Equals alone.
        /// </summary>
        public int GetHashCode((float, float, float) a) => 0;
    }
}
