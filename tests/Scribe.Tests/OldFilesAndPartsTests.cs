using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Issue 18: the files of other programs and of older versions opened from the scene browser (an IFC file, an old
// .mdl scene), holes in floors and ceilings kept in a scene, doors in 3D (sliding, stopped by a wall, F8), and the VR
// view's gaze controls.
[Collection("Host")]
public class OldFilesAndPartsTests
{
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
        BinaryFormatter f = new BinaryFormatter();
        using (FileStream s = File.Create(path))
        {
            void W(params object[] values) { foreach (object v in values) f.Serialize(s, v); }
            W(46, 0f, 0f, 0f, 0f, 0f, 0f, 1f);                      // version, the camera's position and rotation
            W(false, true, "old.mdl", "old", 0, false);             // not aerial, in the sketch, names, level, not 2D preview
            W("Ground", 0f, 0f, 0f, 0f, 0f);                         // a storey, its heights and plan position
            W("Wall", "W1", 0f, 0f, 0f, 4f, 0f, 0f, 0.2f, 2.5f);
            W("Wall", "W2", 4f, 0f, 0f, 4f, 0f, 3f, 0.2f, 2.5f);
            W("Door", "D1", "W1", 1f, 1.9f, 0f, 2f, (int)Door.Type.Single, 1, 0, false, true);
            W("", "", "", "");                                       // the storey's objects, the storeys, connections, materials
        }
#pragma warning restore SYSLIB0011
    }

    static List<Wall> Walls()
    {
        List<Wall> walls = new List<Wall>();
        for (Wall w = Wall.ForEachWall(null); w != null; w = Wall.ForEachWall(w))
            walls.Add(w);
        return walls;
    }

    // Opens the scene browser from the site menu and taps the row of that name.
    static void OpenFromBrowser(CameraController cc, string name)
    {
        Toolbar.siteMenu.GetComponentsInChildren<APEXButton>(true).Single(b => b.name == "Open Local").onClick.Invoke();
        Host.Step(30);
        Text row = cc.loadSceneController.modelView.GetComponentsInChildren<Text>().Single(t => t.name == "MainName" && t.text == name);
        row.GetComponentInParent<APEXButton>().onClick.Invoke();
        Host.Step(60);
    }

    // J6: an IFC file with a storey and two walls, and an old .mdl scene with two walls and a door, opened from the
    // scene browser: the walls join at their shared corner, whichever the file gives first; the door stands in its wall.
    [Fact]
    public void IfcAndOldMdlFilesOpenFromTheSceneBrowser()
    {
        bool oldOpenLocal = MainSystem.hasOpenLocal;
        MainSystem.hasOpenLocal = true;
        try
        {
            AppRun.Started((cc, log) =>
            {
                QueuedPopupViews.CloseAll();
                File.WriteAllText(Path.Combine(CameraController.GetScenesFolder(), "two walls.ifc"), TwoWallsIfc);
                WriteMdl(Path.Combine(CameraController.GetScenesFolder(), "old.mdl"));
                Host.Step(5);

                OpenFromBrowser(cc, "two walls.ifc");
                List<Wall> walls = Walls();       // the file gives the second wall first
                Assert.Equal(2, walls.Count);
                Assert.Equal((new Vector3(4f, 0f, 0f), new Vector3(4f, 0f, 3f)), (walls[0].startPt, walls[0].endPt));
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
}
