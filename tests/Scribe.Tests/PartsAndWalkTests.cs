using System.Linq;
using UnityEngine;
using Xunit;

// Walking in 3D (J13), door models (J23), procedural parts (J24), floor holes (J25) and the place-objects catalogue (J28),
// each after a new scene, as the app runs them.
[Collection("Host")]
public class PartsAndWalkTests
{
    // J13: the walk view stands the camera in the room, which is and stays the current room (LateUpdate's FindRoom/SetCurrentRoom);
    // the Left key, read in LateUpdate, turns the heading.
    [Fact]
    public void WalkingInARoomFindsItAndTheLeftKeyTurns()
    {
        AppRun.Started((cc, log) =>
        {
            ArchRoom room = WalkInRoom(cc);
            Assert.True(cc.isWalking);
            Assert.Same(room, cc.currentRoom);
            float heading = cc.transform.eulerAngles.y;
            // The key is held for 10 frames and then released, with one more frame so that
            // LateUpdate reads the release.
            Input.SetKey(KeyCode.LeftArrow, true);
            Host.Step(10);
            Input.SetKey(KeyCode.LeftArrow, false);
            Host.Step(1);
            // The heading must differ once both values are rounded to one decimal place.
            Assert.NotEqual(heading, cc.transform.eulerAngles.y, 1);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J23: a single door hinged at its wall's start swings to one side; toggling the swing side turns the swing
    // direction round; OpenOrClose opens it to the swing angle and back.
    [Fact]
    public void DoorSwingSideAndOpenOrClose()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall wall = cc.currentStorey.firstWall;
            Door door = Multiplayer.Instantiate(ReadIFC.self.doorRootPrefab, "Door", wall.transform, -1).GetComponent<Door>();
            // The opening is 0.8 m wide, from 1 m to 1.8 m along the wall, and runs from the floor
            // to 2 m.
            Opening opening = new Opening(wall);
            opening.startDist = 1f;
            opening.endDist = 1.8f;
            opening.bottom = 0f;
            opening.top = 2f;
            opening.AttachOpening(door, false);
            door.SetType(Door.Type.Single, 1, 0);
            Host.Step(5);
            Vector3 swing = door.GetDoorSwingDirection();
            Assert.Equal(1f, swing.magnitude, 3);
            Assert.Equal(0f, Vector3.Dot(swing, door.GetDoorDirection()), 3);     // across the wall
            door.ToggleSwingSide();
            // Assert.Equal compares Vector3 with Equals, exactly per component, so toggling must
            // give the exact negation.
            Assert.Equal(-swing, door.GetDoorSwingDirection());
            Assert.Equal(0f, door.GetClosedValue());
            Assert.Equal(175f, door.GetOpenValue());
            door.OpenOrClose();
            // 200 frames leave time for the swing to reach 175 degrees, and then to get back to 0.
            Host.Step(200);
            Assert.True(door.isOpen);
            door.OpenOrClose();
            Host.Step(200);
            Assert.True(door.isClosed);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J24: straight stairs 3 m long from the catalogue, in a 2.7 m storey: once moved, numSteps = floor(3 / 0.254 m tread)
    // and the risers add up to the storey height; the top view outlines the 3 m x 0.9 m footprint.
    [Fact]
    public void StairsFitTheirStepsToTheStoreyHeight()
    {
        AppRun.Started((cc, log) =>
        {
            // the catalogue entry of straight stairs, as the .ids object list gives it
            ObjectIdMap.objectIDMap[900] = new SharedObjectInfo { uniqueId = 900, url = "objects/stairs/straight", geomType = ObjectGeomType.Stairs,
                snapSides = (int)(SnapSides.ObjectBack | SnapSides.ObjectFront), extents = new Vector3(1.5f, 1f, 0.45f) };
            // The finally block removes entry 900, so other tests in the shared Host collection
            // never see it.
            try
            {
                WalkInRoom(cc);
                Stairs stairs = cc.StartImportingObject("objects/stairs/straight", null, null, cc.currentStorey.transform, false).GetComponentInChildren<Stairs>();
                Host.Step(2);
                // The steps are fitted to the storey only once the stairs are moved.
                stairs.OnMoved();
                Host.Step(2);
                Assert.Equal(2.7f, stairs.GetStoreyHeight(), 3);
                // 3 / 0.254 = 11.81, which is floored to 11 steps.
                Assert.Equal(11, stairs.numSteps);
                Assert.Equal(2.7f, stairs.GetDimensions().y, 3);
                Assert.Equal(2.7f, stairs.overallHeight, 3);
                Vector3[] top = stairs.GetTopViewPolygon();
                // Each side has a point at each of the 12 step edges: 2 * 12 = 24.
                Assert.Equal(2 * (11 + 1), top.Length);                                 // each side, a point at every step's edge
                // The absolute value is taken because the sign of the directed area depends on
                // winding.
                Assert.Equal(3f * 0.9f, Mathf.Abs(Utils.GetDirectedArea(top).y), 2);    // the 3 m x 0.9 m footprint
                AppRun.NoException(log);
            }
            finally { ObjectIdMap.objectIDMap.Remove(900); }
        }, newScene: true);
    }

    // J25: a 1 m square hole cut in the middle of a room's floor (the H key's HoleObject.Create, in 3D) takes 1 m²
    // off the floor mesh that LateUpdate rebuilds.
    [Fact]
    public void FloorHoleTakesItsAreaOffTheRoomFloor()
    {
        AppRun.Started((cc, log) =>
        {
            ArchRoom room = WalkInRoom(cc);
            // Without this tag the hole finds no owner room.
            room.gameObject.tag = "Floor";     // as the Room prefab's root is tagged in the app (HoleObject.GetOwner looks for it)
            float before = FloorArea(room);
            // (2, 0, 1.5) is the centre of the 4 m x 3 m room, so the hole lies wholly inside the
            // floor.
            HoleObject hole = HoleObject.Create(room.transform, new Vector3(2f, 0f, 1.5f), Vector3.up, true);
            Host.Step(5);
            Assert.Same(hole, Assert.Single(room.customFloorHoles));
            Assert.Equal(4, hole.GetOutline().Length);
            Assert.Equal(before - 1f, FloorArea(room), 2);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // The walk view in a closed 4 m x 3 m room, as the toolbar's mode menu leaves the sketch for it.
    static ArchRoom WalkInRoom(CameraController cc)
    {
        AppRun.Room(0f, 0f, 4f, 3f);
        // Passing null returns the first room, which is the only room here.
        ArchRoom room = cc.ForEachRoom(null, false);
        cc.SetSketchActive(false);
        Host.Step(5);
        cc.WalkthroughMode();
        Host.Step(60);
        return room;
    }

    /// <summary>
    /// The absolute value removes the winding sign. The mesh is read, never created, so this
    /// measures what LateUpdate last built.
    /// </summary>
    static float FloorArea(ArchRoom room) => Mathf.Abs(Utils.GetObjectMesh(room.floorObj, createMeshIfMissing: false).GetFlatMeshArea());

    // J28: the place-objects panel lists the Doors, Windows and Tools tabs without a catalogue; the Tools tab holds the dampness tool.
    [Fact]
    public void PlaceObjectsPanelListsTabsAndTheToolsTab()
    {
        AppRun.Started((cc, log) =>
        {
            POUIHandler handler = cc.poController.pouiHandler;
            handler.InitializeDownloadData();
            Host.Step(2);
            Assert.Equal(new[] { POType.DOOR, POType.WINDOW, POType.TOOLS }, handler.tabItems.Select(t => t.type).ToArray());
            // 2 is the index of the Tools tab in the order asserted above.
            handler.DownloadObjects(2);
            Host.Step(2);
            Assert.Single(handler.contentItems);
            Assert.Single(handler.contentIcons);
            Assert.Equal(POType.LIVINGROOM, POMenuHelper.FolderNameToType("Living Room"));
            AppRun.NoException(log);
        }, newScene: true);
    }
}
