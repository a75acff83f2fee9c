using System.Linq;
using UnityEngine;
using Xunit;
using static PlanSketchEditTests;

// Objects of the server's catalogue. Their models carry what the app reads from a model prefab (the
// catalogue's ObjectInfo, the round pillar's Column with its geometry, a collider of their size); a beam's geometry is
// the app's own (a built-in item, as stairs and square pillars).
[Collection("Host")]
public class DownloadedObjectsTests
{
    // The objects standing on the current storey (a downloaded model under one carries its catalogue ObjectInfo too).
    static ObjectInfo[] Placed(CameraController cc) =>
        cc.currentStorey.GetComponentsInChildren<ObjectInfo>(true).Where(o => o.transform.parent == cc.currentStorey.transform).ToArray();

    // Each point of the object's plan view lies within its outline (no line left elsewhere).
    static void DrawnAround(CameraController cc, ObjectInfo o)
    {
        // Each object has exactly one plan view.
        Walkthrough2D.Object2D view = Assert.Single(cc.sketch.structure.object2D, v => v.objectInfo == o);
        Assert.All(view.lines.Values.SelectMany(l => l.points3), p => Assert.True(
            new Vector2(p.x - o.transform.position.x, p.z - o.transform.position.z).magnitude < o.dimensions.x, p.ToString()));
    }

    // J29/J38: Site > New as a guest, a room drawn; in the plan two round pillars and the straight stair dropped from the
    // panel: each pillar has its catalogue id, size and Column, stands where it was dropped and is drawn there only. The
    // first pillar copied, a press on the floor elsewhere selects the room and offers Paste, which pastes a third pillar
    // there; a tap on the stair selects the stair; each pillar is moved by its body and turned by its ring.
    [Fact]
    public void RoundPillarsDroppedCopiedAndPastedInThePlan()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            DrawRoom(cc);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            foreach (Vector3 p in new[] { new Vector3(1.2f, 0f, 2.2f), new Vector3(3f, 0f, 2.2f) })
            {
                FloorsAndPartsTests.DragFromPanel(cc, POType.PILLARS, "pillars and beams/round pillar", Screen(cc, p));
                Host.Step(30);
            }
            FloorsAndPartsTests.DragFromPanel(cc, POType.STAIRS, "stairs/straight stair", Screen(cc, new Vector3(0.8f, 0f, 1.5f)));
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(10);
            ObjectInfo stairs = Placed(cc).Single(o => o.GetStairs() != null);
            // Rounded to 2 decimals, because a drop lands only close to the aimed point.
            Assert.Equal((0.8, 1.5), (System.Math.Round(stairs.transform.position.x, 2), System.Math.Round(stairs.transform.position.z, 2)));
            // 301 is the round pillar's catalogue id, as the drops table in the next test also
            // shows.
            ObjectInfo[] pillars = Placed(cc).Where(o => o.uniqueId == 301).ToArray();
            Assert.Equal(new[] { 1.2f, 3f }, pillars.Select(o => (float)System.Math.Round(o.transform.position.x, 2)));
            foreach (ObjectInfo o in pillars)
            {
                Assert.Equal((new Vector3(0.3f, 2.4f, 0.3f), 2.2f), (o.dimensions, (float)System.Math.Round(o.transform.position.z, 2)));
                // Cleared AutoGeometry: the pillar's geometry comes from its model rather than
                // from the app.
                Assert.False(o.GetColumn().HasBit(ColumnFlags.AutoGeometry));
                DrawnAround(cc, o);
            }

            // A tap outside the room clears the selection before each object is tapped.
            Tap(Screen(cc, new Vector3(-2f, 0f, -2f)));
            Tap(Screen(cc, pillars[0].transform.position));
            SelectionMenuTests.Press("Copy");
            // Inside the room and clear of the pillars, so the room is selected and Paste is
            // offered.
            Tap(Screen(cc, new Vector3(2.8f, 0f, 0.8f)));
            Assert.IsType<ArchRoom>(Assert.Single(cc.sketch.structure.selectedObjects).sceneElement.baseObject);
            SelectionMenuTests.Press("Paste");
            Host.Step(5);
            // The one new object that is neither a pillar nor the stair.
            ObjectInfo pasted = Assert.Single(Placed(cc).Except(pillars), o => o != stairs);
            Assert.Equal((301, 2.8f, 0.8f), (pasted.uniqueId, (float)System.Math.Round(pasted.transform.position.x, 2), (float)System.Math.Round(pasted.transform.position.z, 2)));
            DrawnAround(cc, pasted);

            Tap(Screen(cc, new Vector3(-2f, 0f, -2f)));
            Tap(Screen(cc, stairs.transform.position));
            Assert.Same(stairs.GetStairs(), Assert.Single(cc.sketch.structure.selectedObjects).sceneElement.baseObject);
            foreach (ObjectInfo o in pillars.Append(pasted))
                PlanMoveAndTurnTests.MoveAndTurn(cc, o.gameObject);
            AppRun.NoException(log);
        });
    }

    // J24/J29/J16/J6: logged in as the sample user, a 5 m x 4 m room drawn; in Aerial two sofas, two round pillars and two
    // beams dropped from the panel, one after another. Each has its catalogue id and size, stands under the point where
    // it was dropped, is tapped and selected, turned a quarter by its ring and moved by its body, and Ctrl+Z takes the move
    // back. Each is drawn in the plan; saved by Site > Save and opened at the next start, each comes back with its model.
    [Fact]
    public void CatalogueObjectsDroppedInAerialKeepTheirModelsAndCatalogueValues()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            Drag(cc, Vector3.zero, new Vector3(5f, 0f, 0f), new Vector3(5f, 0f, 4f), new Vector3(0f, 0f, 4f), new Vector3(0f, 0f, 0.28f), Vector3.zero);
            AppRun.Click(Toolbar.self.aerialModeButton);
            var drops = new (string path, int id, Vector3 size, float x, float z)[] {
                ("furniture/sofa", 101, new Vector3(2f, 0.8f, 0.9f), 1.3f, 2f), ("furniture/sofa", 101, new Vector3(2f, 0.8f, 0.9f), 3.3f, 1f),
                ("pillars and beams/round pillar", 301, new Vector3(0.3f, 2.4f, 0.3f), 3f, 3f), ("pillars and beams/round pillar", 301, new Vector3(0.3f, 2.4f, 0.3f), 4.2f, 2.6f),
                ("pillars and beams/beam", 303, new Vector3(4f, 0.2f, 0.2f), 3f, 1f), ("pillars and beams/beam", 303, new Vector3(4f, 0.2f, 0.2f), 3f, 3f) };
            foreach (var (path, id, size, x, z) in drops)
            {
                Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
                Host.Step(5);
                Vector3 at = cc.cam.WorldToScreenPoint(new Vector3(x, 0f, z));
                // The panel section is chosen from the path's first folder.
                GameObject o = FloorsAndPartsTests.DragFromPanel(cc, path.StartsWith("furniture") ? POType.FURNITURE : POType.PILLARS, path, at);
                Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
                // A downloaded model gets its collider only once it arrives, so this waits for it.
                LoginTests.StepUntil(() => o.GetComponentInChildren<Collider>() != null);       // the model downloaded
                ObjectInfo info = o.GetComponent<ObjectInfo>();
                Vector3 standing = cc.cam.WorldToScreenPoint(o.transform.position);
                // Screen positions are compared in whole pixels: the object stands under the point
                // where it was dropped.
                Assert.Equal((id, size, Mathf.Round(at.x), Mathf.Round(at.y)), (info.uniqueId, info.dimensions, Mathf.Round(standing.x), Mathf.Round(standing.y)));

                // Tapping a bare screen point first leaves only this object selected by the next
                // tap.
                FloorsAndPartsTests.Tap(new Vector3(50f, 50f, 0f));
                FloorsAndPartsTests.Tap(FloorsAndPartsTests.FreePointOn(cc, o));
                Host.Step(20);
                Assert.Same(o, cc.selectedObj);
                float angle = o.transform.eulerAngles.y;
                PlacedObjectsTests.TurnByRing(cc, o, 180f);
                // Worked example: starting at 0° it ends at 270°; starting at 100° it ends at 10°.
                Assert.Equal((angle + 270f) % 360f, o.transform.eulerAngles.y, 1);

                // pressed a quarter along its length (clear of its scale handles) and dragged 0.3 m east, 0.2 m north
                Vector3 p = o.transform.position, press = FloorsAndPartsTests.FreePointOn(cc, o, o.transform.right * (size.x / 4f));
                // The world point under the press, taken at the object's distance from the camera.
                Vector3 from = cc.cam.ScreenPointToRay(press).GetPoint(Vector3.Distance(cc.cam.transform.position, p));
                // Five screen points step the drag in quarters of (0.3, 0, 0.2).
                FloorsAndPartsTests.Drag(Enumerable.Range(0, 5).Select(i => cc.cam.WorldToScreenPoint(from + new Vector3(0.3f, 0f, 0.2f) * (i / 4f))).ToArray());
                // The move must be more than 0.1 m each way and must not change the height by 1 mm
                // or more.
                Assert.True(o.transform.position.x > p.x + 0.1f && o.transform.position.z > p.z + 0.1f && Mathf.Abs(o.transform.position.y - p.y) < 0.001f, o.transform.position.ToString("F2"));
                AppRun.Key(KeyCode.Z, KeyCode.LeftControl);
                // Undo puts the object back exactly where it was.
                Assert.Equal(p, o.transform.position);
            }
            AppRun.Click(Toolbar.self.sketchModeButton);
            // Compared by instance id: each placed object has exactly one plan view, and no plan
            // view is left without its object.
            Assert.Equal(Placed(cc).OrderBy(o => o.GetInstanceID()), cc.sketch.structure.object2D.Select(v => v.objectInfo).OrderBy(o => o.GetInstanceID()));
            AppRun.Click(Toolbar.self.aerialModeButton);

            string[] objects = ReopenAndImportTests.Objects(cc);
            // One for each of the six drops.
            Assert.Equal(6, objects.Length);
            cc = ReopenAndImportTests.SaveAndReopen(cc, log, "catalogue");
            Assert.Equal(objects, ReopenAndImportTests.Objects(cc));
            foreach (ObjectInfo o in Placed(cc))
            {
                GameObject model = CameraController.GetGeometryObject(o.gameObject);
                // Beams (303) are built by the app, so their model is "Beam"; the others take the
                // lowercased file name of their url.
                Assert.Equal(o.uniqueId == 303 ? "Beam" : System.IO.Path.GetFileName(o.GetSharedInfo().url).ToLowerInvariant(), model.name);
                // Only round pillars carry a Column, and it keeps the model's geometry.
                Assert.Equal(o.uniqueId == 301, o.GetColumn() != null && !o.GetColumn().HasBit(ColumnFlags.AutoGeometry));
                Assert.Equal(o.uniqueId == 303, o.GetBeam() != null);
            }
            AppRun.NoException(log);
        }, ReopenAndImportTests.AsDemo);
    }
}
