using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AppRun;

// Doors, stairs, floors and hidden walls, from the start with the server running (guest, Site >
// New), the rooms drawn with strokes in the plan.
[Collection("Host")]
public class WalkDoorsAndPartsTests
{
    // J23: two rooms drawn side by side; a single door from the Doors tab (the tapped shared wall's AddDoor), turned by its
    // Swing to open into the east room, where Walk starts; there two taps on the leaf open it and two more close it.
    [Fact]
    public void ADoorClosesFromTheRoomItSwingsInto()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.Drag(cc, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 3f), new Vector3(4f, 0f, 3f), new Vector3(4f, 0f, 0f), new Vector3(0f, 0f, 0f));
            // The second stroke ends at (4, 3) without closing, so the first room's east wall is
            // the shared fourth side.
            PlanSketchEditTests.Drag(cc, new Vector3(4f, 0f, 0f), new Vector3(8f, 0f, 0f), new Vector3(8f, 0f, 3f), new Vector3(4f, 0f, 3f));
            Wall shared = Walls().Single(w => Mathf.Abs(w.startPt.x - 4f) < 0.2f && Mathf.Abs(w.endPt.x - 4f) < 0.2f);
            SelectionMenuTests.TapAt(cc, shared, 0.5f);
            SelectionMenuTests.Press("AddDoor");
            Door door = SelectionMenuTests.PickItem(shared, "!res-doors/single").door;
            SelectionMenuTests.Tap(new Vector3(50f, 50f, 0f));
            // Tapping the opening's centre selects the door, so Swing acts on it and not on the
            // wall.
            SelectionMenuTests.Tap(SelectionMenuTests.Screen(cc, door.opening.GetCenter()));
            SelectionMenuTests.Press("Swing");
            Click(Toolbar.self.walkModeButton);
            // Walk starts in the east room because the door now opens into it.
            Assert.True(cc.transform.position.x > 4f);
            // A heading of 270 faces -x, towards the shared wall at x 4.
            WalkViewsTests.TurnTo(cc, 270f, KeyCode.RightArrow);
            Collider leaf = door.GetComponentsInChildren<Collider>().First(c => c.name == "Panel");
            // The first tap selects the door and the second opens it.
            for (int i = 0; i < 2; i++)
                Tap(leaf.bounds.center);
            Host.Step(60);      // the swing
            Assert.True(door.isOpen);
            // The whole open leaf lies east of the shared wall.
            Assert.True(leaf.bounds.min.x > 4f);        // into the east room
            for (int i = 0; i < 2; i++)
                Tap(leaf.bounds.center);
            Host.Step(60);
            Assert.True(door.isClosed);
            AppRun.NoException(log);
        });
    }

    // J24: straight stairs dragged from the Stairs tab into the aerial view of a room (a 2.7 m storey) are built where
    // they were dropped with as many steps as their length takes, their risers rising the storey's height.
    [Fact]
    public void StairsDroppedFromTheStairsTabFitTheStorey()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            Click(Toolbar.self.aerialModeButton);
            Toolbar.placeObjectsMenu.apexButton.onClick.Invoke();
            Host.Step(5);
            GameObject obj = FloorsAndPartsTests.DragFromPanel(cc, POType.STAIRS, "stairs/straight stair", cc.cam.WorldToScreenPoint(new Vector3(2f, 0f, 1.5f)));
            Host.Step(30);
            Stairs stairs = obj.GetComponent<ObjectInfo>().GetStairs();
            // The stair's position, rounded to 0.1 m, is the drop point.
            Assert.Equal((2f, 1.5f), ((float)System.Math.Round(obj.transform.position.x, 1), (float)System.Math.Round(obj.transform.position.z, 1)));
            Assert.Equal(2.7f, stairs.GetStoreyHeight(), 2);
            Assert.Equal(12, stairs.numSteps);      // 3.2 m of 0.254 m treads
            Assert.Equal(2.7f, stairs.overallHeight, 2);
            // The object's recorded height follows the storey as well.
            Assert.Equal(2.7f, obj.GetComponent<ObjectInfo>().dimensions.y, 2);
            AppRun.NoException(log);
        });
    }

    // J21: a second floor added by the level menu's Add Floor (its "added" popup closes by itself, under Manage Floor);
    // Manage Floor, the new floor's Delete and the confirmation's Delete leave the ground floor alone.
    [Fact]
    public void AFloorIsDeletedAfterItsConfirmation()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            FloorsAndPartsTests.AddFloor(cc, "First");
            Assert.Equal(2, Storey.GetNumStoreys());

            FloorsAndPartsTests.LevelItem("Manage Floor");
            // This is the Delete button in the row of the floor named "First".
            Click(Object.FindObjectOfType<FloorBrowseView>().GetComponentsInChildren<FloorViewObj>().Single(o => o.floorView.storey.name == "First")
                .GetComponentsInChildren<APEXButton>().Single(b => b.name == "Delete").gameObject);
            Host.Step(30);
            Text[] texts = PopupUtility.instance.GetComponentsInChildren<Text>();
            Assert.Contains(texts, t => t.text == "Delete First and everything on it?");
            Click(texts.Single(t => t.text == "Delete").GetComponentInParent<Button>().gameObject);
            Host.Step(30);
            Assert.Equal(1, Storey.GetNumStoreys());
            // The storey that is left is the ground floor, not the one deleted.
            Assert.NotEqual("First", Storey.lowest.name);
            AppRun.NoException(log);
        });
    }

    // J14: the north wall tapped in the plan and hidden by the selection menu's WallHide is hidden in 3D (the wall and its
    // sides); U shows it again.
    [Fact]
    public void AWallHiddenFromTheMenuComesBackWithU()
    {
        FloorsAndPartsTests.NewSceneAsGuest((cc, log) =>
        {
            PlanSketchEditTests.DrawRoom(cc);
            Wall north = Walls().Single(w => w.startPt.z > 2f && w.endPt.z > 2f);
            // Inactive children are included, so renderers that are hidden later are still
            // collected.
            var renderers = new System.Collections.Generic.List<Renderer>(north.GetComponentsInChildren<Renderer>(true));
            // ForEachWallSide starts from null and returns null after the last side.
            for (WallSide side = north.ForEachWallSide((WallSide)null); side != null; side = north.ForEachWallSide(side))
                renderers.Add(side.GetComponent<Renderer>());
            SelectionMenuTests.TapAt(cc, north, 0.5f);
            SelectionMenuTests.Press("WallHide");
            Click(Toolbar.self.aerialModeButton);
            // A renderer counts as hidden when it is disabled or its object is inactive.
            Assert.All(renderers, r => Assert.False(r.enabled && r.gameObject.activeInHierarchy));
            Key(KeyCode.U);
            Assert.All(renderers, r => Assert.True(r.enabled && r.gameObject.activeInHierarchy));
            Assert.Contains("All walls unhidden", log.ToString());
            AppRun.NoException(log);
        });
    }
}
