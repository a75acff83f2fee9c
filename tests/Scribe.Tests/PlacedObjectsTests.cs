using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Walkthrough2D;
using Xunit;
using static FloorsAndPartsTests;

// A removed object leaves its storey's object list, the 3D rotation ring is released after a turn, and an
// object's outline has a mesh of its own.
[Collection("Host")]
public class PlacedObjectsTests
{
    // The storey's object list, as the plan reads it when it is drawn.
    static List<ObjectInfo> Listed(CameraController cc)
    {
        // Walks the storey's linked list from firstObject through nextInStorey; the list is empty
        // when firstObject is null.
        var list = new List<ObjectInfo>();
        for (ObjectInfo o = cc.currentStorey.firstObject; o != null; o = o.nextInStorey)
            list.Add(o);
        return list;
    }

    // J38/J29: Site > New as a guest, a room drawn; a square pillar, the straight stair and a second pillar dropped on
    // the plan. The first pillar tapped and copied with Copy, a press on the floor where it is to go (the paste check
    // pastes a trial copy there and removes it), then Paste: the pasted pillar is drawn in the plan, and it and the
    // others are each moved by their body and turned by their ring. Then in Aerial a sofa dropped on the east wall's top
    // (removed: it can't stand there) and a pillar dropped on the floor: back in the plan, the storey's list and the
    // plan's views hold every object, and none logged an exception.
    [Fact]
    public void RemovedObjectsLeaveTheOthersListedAndDrawn()
    {
        NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            DragFromPanel(cc, POType.PILLARS, "pillars and beams/square pillar", PlanSketchEditTests.Screen(cc, new Vector3(0.7f, 0f, 2.3f)));
            DragFromPanel(cc, POType.STAIRS, "stairs/straight stair", PlanSketchEditTests.Screen(cc, new Vector3(0.8f, 0f, 1.5f)));
            DragFromPanel(cc, POType.PILLARS, "pillars and beams/square pillar", PlanSketchEditTests.Screen(cc, new Vector3(3.3f, 0f, 2.3f)));
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(10);
            ObjectInfo[] placed = cc.currentStorey.GetComponentsInChildren<ObjectInfo>();
            Assert.Equal(3, placed.Length);
            // A tap outside the room at (-2, -2) clears any selection before the pillar is tapped.
            Tap(PlanSketchEditTests.Screen(cc, new Vector3(-2f, 0f, -2f)));
            Tap(PlanSketchEditTests.Screen(cc, new Vector3(0.7f, 0f, 2.3f)));
            SelectionMenuTests.Press("Copy");
            // This press marks where the paste goes; the paste check's trial copy must already be
            // gone when the next assert runs.
            Tap(PlanSketchEditTests.Screen(cc, new Vector3(2.8f, 0f, 1.5f)));
            SelectionMenuTests.Press("Paste");
            Host.Step(5);
            // Assert.Single also proves the trial copy was removed, since it would be a second new
            // object.
            ObjectInfo pasted = Assert.Single(cc.currentStorey.GetComponentsInChildren<ObjectInfo>().Except(placed));
            Assert.Equal(2.8f, pasted.transform.position.x, 2);
            Assert.Equal(1.5f, pasted.transform.position.z, 2);
            Assert.Contains(cc.sketch.structure.object2D, v => v.objectInfo == pasted);
            // The pasted pillar is moved and turned first, then the three objects placed before
            // it.
            foreach (ObjectInfo o in placed.Prepend(pasted))
                PlanMoveAndTurnTests.MoveAndTurn(cc, o.gameObject);

            AppRun.Click(Toolbar.self.aerialModeButton);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            // (4, 2.4, 1.5) is on top of the east wall; the sofa dropped there must not remain.
            DragFromPanel(cc, POType.FURNITURE, "furniture/sofa", cc.cam.WorldToScreenPoint(new Vector3(4f, 2.4f, 1.5f)));
            DragFromPanel(cc, POType.PILLARS, "pillars and beams/square pillar", cc.cam.WorldToScreenPoint(new Vector3(2.4f, 0f, 0.6f)));
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            AppRun.Click(Toolbar.self.sketchModeButton);
            ObjectInfo[] standing = cc.currentStorey.GetComponentsInChildren<ObjectInfo>();
            // Five objects: three dropped in the plan, the pasted copy and the Aerial pillar. The
            // sofa is not among them.
            Assert.Equal(5, standing.Length);
            // Both sides are ordered by instance ID, so only membership is compared and not the
            // order of the list.
            Assert.Equal(standing.OrderBy(o => o.GetInstanceID()), Listed(cc).OrderBy(o => o.GetInstanceID()));
            // Stairs are drawn through the plan's stairs list rather than object2D, so they are
            // left out here and checked on their own below.
            Assert.Equal(standing.Where(o => o.GetStairs() == null).OrderBy(o => o.GetInstanceID()),
                cc.sketch.structure.object2D.Select(v => v.objectInfo).OrderBy(o => o.GetInstanceID()));
            Assert.Same(standing.Single(o => o.GetStairs() != null).GetStairs(), Assert.Single(cc.sketch.structure.stairs).stairs3D);
            AppRun.NoException(log);
        });
    }

    // A room drawn after Site > New as a guest, in Aerial a square pillar and the straight stair dropped from the panel.
    static (GameObject, GameObject) PillarAndStairInAerial(CameraController cc)
    {
        PlanSketchEditTests.DrawRoom(cc);
        AppRun.Click(Toolbar.self.aerialModeButton);
        Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
        Host.Step(5);
        GameObject column = DragFromPanel(cc, POType.PILLARS, "pillars and beams/square pillar", cc.cam.WorldToScreenPoint(new Vector3(3.3f, 0f, 2.3f)));
        GameObject stairs = DragFromPanel(cc, POType.STAIRS, "stairs/straight stair", cc.cam.WorldToScreenPoint(new Vector3(2f, 0f, 0.7f)));
        Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
        Host.Step(30);
        return (column, stairs);
    }

    // Presses the selected object's ring on its band at the given bearing from its centre and drags it 84 degrees
    // round (snapped to a quarter turn).
    internal static void TurnByRing(CameraController cc, GameObject o, float bearing)
    {
        Vector3 c = o.transform.position, half = o.GetComponent<ObjectInfo>().dimensions / 2f;
        // The radius is half the footprint diagonal plus half the ring width, which puts the press
        // on the middle of the band.
        float r = new Vector2(half.x, half.z).magnitude + cc.rotationWidget.GetComponent<RotationWidget>().ringWidth / 2f;
        // Eight points at 12-degree steps from the bearing add up to an 84-degree drag.
        Drag(Enumerable.Range(0, 8).Select(i => cc.cam.WorldToScreenPoint(c + Quaternion.Euler(0f, bearing - 12f * i, 0f) * new Vector3(0f, 0f, r))).ToArray());
        Host.Step(5);
    }

    // J29/J16: in Aerial the pillar tapped and turned by its ring, then the straight stair tapped: the ring is drawn
    // round the stair, a drag on its band (on its east side, clear of the stair's steps) turns the stair a quarter and
    // leaves the pillar as it was; Ctrl+Z turns the stair back.
    [Fact]
    public void TheRingTurnsTheNextObjectTappedAfterATurn()
    {
        NewSceneAsGuest((cc, log) =>
        {
            (GameObject column, GameObject stairs) = PillarAndStairInAerial(cc);
            Tap(FreePointOn(cc, column));
            Host.Step(20);
            float columnAngle = column.transform.eulerAngles.y, stairsAngle = stairs.transform.eulerAngles.y;
            TurnByRing(cc, column, 180f);
            // A quarter turn in the drag's direction is (angle + 270) % 360.
            columnAngle = (columnAngle + 270f) % 360f;
            Assert.Equal(columnAngle, column.transform.eulerAngles.y, 1);

            Tap(FreePointOn(cc, stairs));
            Host.Step(20);
            Assert.Same(stairs, cc.selectedObj);
            Vector3 ring = cc.rotationWidget.transform.position;
            Assert.Equal(stairs.transform.position.x, ring.x, 2);
            Assert.Equal(stairs.transform.position.z, ring.z, 2);
            // A bearing of 90 rotates +z onto +x, the stair's east side.
            TurnByRing(cc, stairs, 90f);
            Assert.Equal((stairsAngle + 270f) % 360f, stairs.transform.eulerAngles.y, 1);
            Assert.Equal(columnAngle, column.transform.eulerAngles.y, 1);
            // A single undo reverts only the stair's turn; the pillar's turn stays.
            AppRun.Key(KeyCode.Z, KeyCode.LeftControl);
            Assert.Equal(stairsAngle, stairs.transform.eulerAngles.y, 1);
            AppRun.NoException(log);
        });
    }

    // J29/J24: in Aerial the straight stair and the pillar each tapped, tapped off and tapped again, widened by a scale
    // handle and given a typed width in Resize, then tapped off: every mesh of theirs is still there with its vertices
    // (removing the outline destroyed the mesh it had taken from the object).
    [Fact]
    public void OutlinesLeaveTheObjectsMeshes()
    {
        NewSceneAsGuest((cc, log) =>
        {
            (GameObject column, GameObject stairs) = PillarAndStairInAerial(cc);
            // Each object gets its own typed width: 3 for the stair, 0.6 for the pillar.
            foreach ((GameObject o, string width) in new[] { (stairs, "3"), (column, "0.6") })
            {
                ObjectInfo info = o.GetComponent<ObjectInfo>();
                float x = info.dimensions.x;
                // A tap near the screen corner hits no object and clears the selection, as the
                // Null check below relies on.
                Tap(new Vector3(50f, 50f, 0f));
                // The three taps select the object, deselect it and select it again.
                for (int i = 0; i < 3; i++)
                {
                    Tap(FreePointOn(cc, o));
                    Host.Step(20);
                }
                Assert.Same(o, cc.selectedObj);
                Vector3 h = cc.scaleWidget.faces[(int)ScaleFace.Right].transform.position;
                AppRun.Drag(h, h + (h - cc.scaleWidget.transform.position).normalized * 0.2f);
                Assert.Equal(x + 0.2f, info.dimensions.x, 1);
                SelectionMenuTests.Press("Resize");
                InputField field = Object.FindObjectsOfType<InputField>().Single(f => f.transform.parent.name == "WIDTH");
                AppRun.Type(field, width);
                Host.Step(5);
                Assert.Equal(float.Parse(width), info.dimensions.x, 1);
                Tap(new Vector3(50f, 50f, 0f));
                Host.Step(20);
                Assert.Null(cc.selectedObj);
                MeshFilter[] meshes = o.GetComponentsInChildren<MeshFilter>(true);
                Assert.NotEmpty(meshes);
                // The mesh name is passed as the message, so a failure names the empty mesh.
                Assert.All(meshes, m => Assert.True(m.sharedMesh != null && m.sharedMesh.vertexCount > 0, m.name));
            }
            AppRun.NoException(log);
        });
    }
}
