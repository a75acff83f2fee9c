using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AppRun;

// The files of other programs and of older versions opened from the scene browser (an IFC file, an old
// .mdl scene), holes in floors and ceilings kept in a scene, doors in 3D (sliding, stopped by a wall, F8), and the VR
// view's gaze controls.
[Collection("Host")]
public class OldFilesAndPartsTests
{
    /// <summary>
    /// Plan x and y, z up. Wall 1's axis runs #31 (4, 0) to #51 (4, 3), wall 2's #10 (0, 0) to #31
    /// (4, 0); both share body #40, a 4 m x 0.2 m profile raised 2.5 m. Entities refer to ones
    /// written later, so the reader must resolve them after the whole DATA section. The plan's y
    /// becomes the scene's z: wall 1 becomes (4, 0, 0) to (4, 0, 3).
    /// </summary>
    const string TwoWallsIfc = @"ISO-10303-21;
HEADER;
ENDSEC;
DATA;
#1=IFCSIUNIT(*,.LENGTHUNIT.,$,.METRE.);
#10=IFCCARTESIANPOINT((0.,0.,0.));
#11=IFCAXIS2PLACEMENT3D(#10,$,$);
#12=IFCLOCALPLACEMENT($,#11);
#20=IFCBUILDINGSTOREY('g',$,'Ground',$,$,#12,$,$,.ELEMENT.,0.);
#30=IFCWALLSTANDARDCASE('w1',$,'Wall 1',$,$,#12,#33,$);
#31=IFCCARTESIANPOINT((4.,0.,0.));
#32=IFCPOLYLINE((#31,#51));
#34=IFCSHAPEREPRESENTATION($,'Axis','Curve2D',(#32));
#35=IFCRECTANGLEPROFILEDEF(.AREA.,$,#36,4.,0.2);
#36=IFCAXIS2PLACEMENT2D(#37,$);
#37=IFCCARTESIANPOINT((2.,0.));
#38=IFCEXTRUDEDAREASOLID(#35,#11,#39,2.5);
#39=IFCDIRECTION((0.,0.,1.));
#40=IFCSHAPEREPRESENTATION($,'Body','SweptSolid',(#38));
#33=IFCPRODUCTDEFINITIONSHAPE($,$,(#34,#40));
#50=IFCWALLSTANDARDCASE('w2',$,'Wall 2',$,$,#12,#53,$);
#51=IFCCARTESIANPOINT((4.,3.,0.));
#52=IFCPOLYLINE((#10,#31));
#54=IFCSHAPEREPRESENTATION($,'Axis','Curve2D',(#52));
#53=IFCPRODUCTDEFINITIONSHAPE($,$,(#54,#40));
#60=IFCRELCONTAINEDINSPATIALSTRUCTURE('r',$,$,$,(#30,#50),#20);
ENDSEC;
END-ISO-10303-21;
";

    // An old .mdl scene as the old app wrote it: each value by a BinaryFormatter, each list ended by an empty string
    static void WriteMdl(string path)
    {
#pragma warning disable SYSLIB0011
        // Values are read back in the order written; one missing or extra value shifts every read
        // after it.
        BinaryFormatter f = new BinaryFormatter();
        using (FileStream s = File.Create(path))
        {
            void W(params object[] values) { foreach (object v in values) f.Serialize(s, v); }
            W(46, 0f, 0f, 0f, 0f, 0f, 0f, 1f);                      // version, the camera's position and rotation
            W(false, true, "old.mdl", "old", 0, false);             // not aerial, in the sketch, names, level, not 2D preview
            W("Ground", 0f, 0f, 0f, 0f, 0f);                         // a storey, its heights and plan position
            // W1 ends at (4, 0, 0), where W2 starts: the shared corner asserted below.
            W("Wall", "W1", 0f, 0f, 0f, 4f, 0f, 0f, 0.2f, 2.5f);
            W("Wall", "W2", 4f, 0f, 0f, 4f, 0f, 3f, 0.2f, 2.5f);
            // In W1, from 1 m to 1.9 m along it, read back as startDist and endDist.
            W("Door", "D1", "W1", 1f, 1.9f, 0f, 2f, (int)Door.Type.Single, 1, 0, false, true);
            W("", "", "", "");                                       // the storey's objects, the storeys, connections, materials
        }
#pragma warning restore SYSLIB0011
    }

    // Opens the scene browser from the site menu and taps the row of that name.
    static void OpenFromBrowser(CameraController cc, string name)
    {
        Toolbar.siteMenu.GetComponentsInChildren<APEXButton>(true).Single(b => b.name == "Open Local").onClick.Invoke();
        Host.Step(30);
        // Single: a missing or doubled row fails here rather than opening the wrong scene.
        Text row = cc.loadSceneController.modelView.GetComponentsInChildren<Text>().Single(t => t.name == "MainName" && t.text == name);
        row.GetComponentInParent<APEXButton>().onClick.Invoke();
        Host.Step(60);
    }

    // J6: an IFC file with a storey and two walls, and an old .mdl scene with two walls and a door, opened from the
    // scene browser: the walls join at their shared corner, whichever the file gives first; the door stands in its wall.
    [Fact]
    public void IfcAndOldMdlFilesOpenFromTheSceneBrowser()
    {
        // A static flag: restored in finally so the tests after this one see the value they had.
        bool oldOpenLocal = MainSystem.hasOpenLocal;
        MainSystem.hasOpenLocal = true;
        try
        {
            AppRun.Started((cc, log) =>
            {
                QueuedPopupViews.CloseAll();
                // Written straight into the folder the scene browser lists.
                File.WriteAllText(Path.Combine(CameraController.GetScenesFolder(), "two walls.ifc"), TwoWallsIfc);
                WriteMdl(Path.Combine(CameraController.GetScenesFolder(), "old.mdl"));
                Host.Step(5);

                OpenFromBrowser(cc, "two walls.ifc");
                List<Wall> walls = Walls();       // the file gives the second wall first
                Assert.Equal(2, walls.Count);
                Assert.Equal((new Vector3(4f, 0f, 0f), new Vector3(4f, 0f, 3f)), (walls[0].startPt, walls[0].endPt));
                // The shared corner (4, 0, 0) is one joint: wall 0's start is wall 1's end.
                Assert.Same(walls[0].startJoint, walls[1].endJoint);

                OpenFromBrowser(cc, "old.mdl");
                walls = Walls();
                Assert.Equal(new[] { "W1", "W2" }, walls.Select(w => w.name));
                Assert.Same(walls[0].endJoint, walls[1].startJoint);
                Opening door = Assert.Single(walls[0].openings);
                Assert.True(door.isDoor);
                Assert.Equal((1f, 1.9f), (door.startDist, door.endDist));
                AppRun.NoException(log);
            }, newScene: true);
        }
        finally { MainSystem.hasOpenLocal = oldOpenLocal; }
    }

    // A tap in the 3D view at a world point, then the app's double-click wait.
    static void TapAt(CameraController cc, Vector3 world)
    {
        Input.SetMousePosition(cc.GetCameraTransform().GetComponent<Camera>().WorldToScreenPoint(world));
        Input.SetMouseButton(0, true);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        // 30 frames past the double-click wait, so the next tap counts as a new single tap.
        Host.Step(30);
    }

    // J23: a sliding door from the Doors tab, tapped in the walk view (the first tap selects it), slides its second
    // panel open, and back shut when tapped again.
    [Fact]
    public void ASlidingDoorSlidesOpenAndShutWhenTapped()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f, 2.4f, 0.2f);
            Wall south = Walls().First(w => w.startPt.z < 1f && w.endPt.z < 1f);
            Opening door = OpeningsCatalogueTests.Insert(cc, south, POType.DOOR, "!res-doors/slide");
            // The catalogue's sliding door: two panels on the first side, none on the second.
            Assert.Equal((Door.Type.Slide, 2, 0), (door.door.type, door.door.numPanels1, door.door.numPanels2));
            Toolbar.self.walkModeButton.button.onClick.Invoke();
            Host.Step(90);
            Vector3 centre = door.GetCenter() + Vector3.up;
            cc.transform.LookAt(centre);
            Host.Step(2);
            // Panel 2 of side 0 is the one that slides; its shut position is kept for the checks.
            Transform sliding = door.door.GetPanelTransform(0, 2);
            Vector3 shut = sliding.position;
            TapAt(cc, centre);
            // The first tap selects the door, the second opens it.
            TapAt(cc, centre);
            Host.Step(100);
            Assert.True(door.door.isOpen);
            Assert.True(Vector3.Distance(shut, sliding.position) > 0.5f, "the panel did not slide");
            TapAt(cc, centre);      // the open door is still selected: this tap clears the selection, the next closes it
            TapAt(cc, centre);
            Host.Step(100);
            Assert.False(door.door.isOpen);
            // Equal, not near: shutting puts the panel back exactly where it started.
            Assert.Equal(shut, sliding.position);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J15: in VR, looking at the Walk widget for its trigger time starts walking forward; looking away and then at the
    // Stop widget stops.
    [Fact]
    public void InVrTheGazeWidgetsStartAndStopTheWalk()
    {
        AppRun.Started((cc, log) =>
        {
            // 12 m deep, so the walk forward along z stays inside the room.
            AppRun.Room(0f, 0f, 4f, 12f);
            cc.SetSketchActive(false);
            Host.Step(5);
            Toolbar.self.vrModeButton.button.onClick.Invoke();
            Host.Step(120);
            Transform head = cc.GetCameraTransform();
            Assert.True(cc.walkButton.activeInHierarchy);
            head.LookAt(cc.walkButton.transform.position);
            // 200 frames, longer than the gaze widget's trigger time.
            Host.Step(200);
            Assert.False(cc.walkButton.activeSelf);
            Assert.True(cc.stopButton.activeSelf);
            Vector3 start = cc.transform.position;
            Host.Step(30);
            Assert.True(cc.transform.position.z > start.z + 0.1f, "not walking");
            // Looking up breaks the gaze before the look at Stop.
            head.LookAt(head.position + Vector3.up);
            Host.Step(10);
            head.LookAt(cc.stopButton.transform.position);
            Host.Step(200);
            Assert.True(cc.walkButton.activeSelf);
            Vector3 stopped = cc.transform.position;
            Host.Step(30);
            // Exactly still after the stop.
            Assert.Equal(stopped, cc.transform.position);
            AppRun.NoException(log);
        }, newScene: true);
    }

    static void PlanTap(CameraController cc, Vector3 world)
    {
        Input.SetMousePosition(cc.sketch.structure.mainCamera.WorldToScreenPoint(world));
        Input.SetMouseButton(0, true);
        Host.Step(1);
        Input.SetMouseButton(0, false);
        Host.Step(3);
    }

    static void Press(string name)
    {
        SelectElementViewHandler handler = SelectionMenuManager.Instance.GetSelectElementViewHandlerByName(name);
        // Turning the opener toggle on opens that element's menu, as a press on it would.
        handler.openerToggle.isOn = true;
        Host.Step(3);
    }

    // J23: a door put near a room's corner through the menu and turned to swing into the room stops, in the walk view,
    // where its leaf meets the next wall instead of opening to its full angle.
    [Fact]
    public void ADoorLeafStopsAtAWall()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f, 2.4f, 0.2f);
            Wall south = Walls().First(w => w.startPt.z < 1f && w.endPt.z < 1f);
            // On the south wall 0.6 m from the west corner, so a leaf swinging inward reaches the
            // west wall.
            PlanTap(cc, new Vector3(0.6f, 0f, 0f));
            Press("AddDoor");
            // Releasing the single door's catalogue item adds it at the tapped point.
            UnityEngine.Object.FindObjectsOfType<DragAndDropUI>().First(b => b.path == "!res-doors/single").OnPointerUp(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current));
            Host.Step(5);
            Opening door = Assert.Single(south.openings);
            Input.SetMousePosition(new Vector3(50f, 50f, 0f));       // a tap on empty plan clears the selection
            Input.SetMouseButton(0, true);
            Host.Step(1);
            Input.SetMouseButton(0, false);
            Host.Step(3);
            PlanTap(cc, door.GetCenter());
            // The room lies towards +z from the south wall; a swing with negative z points out, so
            // Swing turns it inward.
            if (Vector3.Dot(door.door.GetDoorSwingDirection(), Vector3.forward) < 0f)
                Press("Swing");         // into the room
            Toolbar.self.walkModeButton.button.onClick.Invoke();
            Host.Step(90);
            Vector3 centre = door.GetCenter() + Vector3.up;
            // Inside the room, facing the door from the north-east.
            cc.transform.position = new Vector3(2.5f, 1.6f, 2f);
            cc.transform.LookAt(centre);
            Host.Step(2);
            TapAt(cc, centre);
            TapAt(cc, centre);
            Host.Step(150);
            Assert.True(door.door.isOpen);
            Assert.True(door.door.panelCollection.HasCollision);
            // hinged 0.19 m from the west wall's face line, the 0.82 m leaf meets that wall a little past 90 degrees
            float angle = Mathf.Abs(Mathf.DeltaAngle(0f, door.door.GetPanelTransform(0, 1).localEulerAngles.y));
            // DeltaAngle maps the 0-360 euler angle to ±180 and Abs drops the sign, so either
            // hinge side passes.
            Assert.InRange(angle, 90f, 110f);
            AppRun.NoException(log);
        }, newScene: true);
    }
}
