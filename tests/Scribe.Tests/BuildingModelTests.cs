using UnityEngine;
using Xunit;

// The building model (JOBS.md E) and objects (F): walls, rooms, storeys, openings, doors, parts, holes, dampness, regions.
[Collection("Host")]
public class BuildingModelTests
{
    // J19: four walls drawn corner to corner snap into one closed network of 4 joints, each wall its given thickness.
    [Fact]
    public void FourWallsSnapIntoOneClosedNetwork()
    {
        // A 4 m x 3 m room with 2.4 m walls, 0.2 m thick, in a new scene.
        AppRun.Started((cc, log) =>
        {
            Storey storey = cc.currentStorey;
            AppRun.Room(0, 0, 4, 3, 2.4f, 0.2f);
            Assert.Equal(4, storey.joints.Count);
            int walls = 0;
            // The count goes up in the loop's header, so walls ends as the length of the nextWall
            // chain from firstWall.
            for (Wall w = storey.firstWall; w != null; w = w.nextWall, walls++)
            {
                Assert.Equal(0.2f, w.thickness, 4);
                // Both of a wall's wallVecs need a start joint; a wall left open at one end would
                // fail here.
                Assert.NotNull(w.wallVecs[0].startJoint);
                Assert.NotNull(w.wallVecs[1].startJoint);
            }
            Assert.Equal(4, walls);
            // No joint of the closed loop is a cap.
            foreach (WallJoint j in storey.joints)
                Assert.False(j.isCap);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J20: the closed loop becomes one interior room inside the walls (3.8 x 2.8) and an exterior room around it.
    [Fact]
    public void ClosedLoopBecomesAnInteriorRoom()
    {
        AppRun.Started((cc, log) =>
        {
            Storey storey = cc.currentStorey;
            AppRun.Room(0, 0, 4, 3, 2.4f, 0.2f);
            cc.SetSketchActive(false);      // out of the 2D plan: the 3D view builds the floors inside the walls
            Host.Step(5);
            ArchRoom inside = storey.FindRoom(new Vector3(2, 0, 1.5f));
            Assert.NotNull(inside);
            Assert.True(inside.isInterior);
            // Walls are centred on the drawn lines, so each side loses half of 0.2 m: (4 - 0.2) x
            // (3 - 0.2) = 3.8 x 2.8 = 10.64 m².
            Assert.Equal(3.8f * 2.8f, inside.area, 3);
            Assert.Equal(1, storey.GetNumInteriorRooms());
            Assert.Equal(4, inside.GetOutline().Count);
            Assert.True(inside.IsPointInRoom(new Vector3(2, 0, 1.5f)));
            // x = 5 lies past the east wall at x = 4.
            Assert.False(inside.IsPointInRoom(new Vector3(5, 0, 1.5f)));
            Assert.True(storey.IsPtInAnyRoom(new Vector3(1, 0, 1)));
            // (-1, 0, 1) is in the exterior room only, and that room does not count for
            // IsPtInAnyRoom.
            Assert.False(storey.IsPtInAnyRoom(new Vector3(-1, 0, 1)));
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J21: a second floor stands on the first: its elevation is the first floor's ceiling height (its highest wall) plus ceilingToFloor.
    [Fact]
    public void UpperFloorStandsOnTheCeilingOfTheOneBelow()
    {
        AppRun.Started((cc, log) =>
        {
            Storey ground = cc.currentStorey;
            AppRun.Room(0, 0, 4, 3, 3.0f, 0.2f);
            cc.SetSketchActive(false);              // in the 3D view
            Storey first = cc.AddStorey("F1");       // as the Add Floor popup's OnClickSaved does, then a frame
            // The list is bottom to top: ground becomes lowest and first its nextAbove.
            Storey.RearrangeStoreys(new System.Collections.Generic.List<Storey> { ground, first });
            Assert.Same(ground, Storey.lowest);
            Assert.Same(first, ground.nextAbove);
            Assert.Equal(2, Storey.GetNumStoreys());
            // The new storey's elevation is set on a frame, so positions are read only after this
            // step.
            Host.Step(1);
            Assert.Equal(3.0f, ground.ceilingHeight, 3);
            // Worked example: a 3.0 m ceiling and a ceilingToFloor of 0.3 put the upper floor at
            // 3.3 m.
            Assert.Equal(3.0f + ReadIFC.self.ceilingToFloor, first.transform.localPosition.y, 3);
            Assert.Equal(first.transform.localPosition.y, ground.GetNextStoreyElevation(), 3);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J22: an opening is fitted within its wall: one near an end snaps to it keeping its width; one wider than the wall fills it.
    [Fact]
    public void OpeningIsFittedWithinTheWall()
    {
        AppRun.Started((cc, log) =>
        {
            RectMask all = RectMask.LeftOrRight | RectMask.TopOrBottom;
            // The wall spans x 0 to 3 and y 0 to 2.4. An opening 0.1 m from the start is within
            // the 0.2 m snap, so it moves to x 0 and keeps its 1 m width.
            Rect near = cc.FitOpeningWithin(new Rect(0.1f, 0.9f, 1f, 1.2f), 0, 3, 0, 2.4f, all, false, 0.2f);
            Assert.Equal(0f, near.xMin, 4);
            Assert.Equal(1f, near.xMax, 4);
            Assert.Equal(0.9f, near.yMin, 4);
            // Runs to x 3.5 and y 3, past both limits; with a 0.01 m snap it is shifted back to x
            // 2..3 and y 1.4..2.4.
            Rect past = cc.FitOpeningWithin(new Rect(2.5f, 2f, 1f, 1f), 0, 3, 0, 2.4f, all, false, 0.01f);
            Assert.Equal(2f, past.xMin, 4);           // pushed back inside, its size kept
            Assert.Equal(1.4f, past.yMin, 4);
            Assert.Equal(1f, past.width, 4);
            // Wider than the 3 m span, so it is cut to exactly 0..3.
            Rect wide = cc.FitOpeningWithin(new Rect(-1f, 0f, 5f, 2f), 0, 3, 0, 2.4f, all, false, 0.01f);
            Assert.Equal(0f, wide.xMin, 4);
            Assert.Equal(3f, wide.xMax, 4);
            // Resizing only the top keeps the sides where they are.
            Rect resized = cc.FitOpeningWithin(new Rect(-0.5f, 0f, 1f, 3f), 0, 3, 0, 2.4f, RectMask.TopOrBottom, true, 0.01f);
            // Only the part before the wall's start is cut: xMin goes from -0.5 to 0 while xMax
            // stays 0.5, and the top is trimmed from 3 to 2.4 rather than shifted.
            Assert.Equal(0f, resized.xMin, 4);
            Assert.Equal(0.5f, resized.xMax, 4);
            Assert.Equal(2.4f, resized.yMax, 4);
            AppRun.NoException(log);
        });
    }

    // J26: a reading of 0 or less is normal, up to 17 valid, above that invalid; the icon shows the one state.
    [Fact]
    public void DampnessReadingsAreJudgedAgainstTheThreshold()
    {
        // Reset on both sides so these bare GameObjects do not carry into other tests of the Host
        // collection.
        Host.Reset();
        GameObject go = new GameObject("DampnessIcon");
        DampnessObject damp = go.AddComponent<DampnessObject>();
        damp.normalDampObj = new GameObject("Normal");
        damp.validDampObj = new GameObject("Valid");
        damp.invalidDampObj = new GameObject("Invalid");
        damp.idLabel = new GameObject("Id").AddComponent<TMPro.TextMeshPro>();
        damp.typeLabel = new GameObject("Type").AddComponent<TMPro.TextMeshPro>();
        // The loop below writes readings through damp.dampnessData.
        DampnessObject.Create(damp, null, new DampnessData());
        // Readings at the edges: -1 is below 0, 10 and 17 are valid (17 included), 20 is above the
        // limit.
        foreach (var (reading, shown) in new[] { (-1f, damp.normalDampObj), (10f, damp.validDampObj), (17f, damp.validDampObj), (20f, damp.invalidDampObj) })
        {
            damp.dampnessData.reading = reading;
            damp.EvaluateDampness();
            // Exactly one of the three state objects is active for each reading.
            foreach (GameObject state in new[] { damp.normalDampObj, damp.validDampObj, damp.invalidDampObj })
                Assert.Equal(state == shown, state.activeSelf);
        }
        Host.Reset();
    }

    // J27: a room added to a region brings its walls with it; deleting the region empties every list.
    [Fact]
    public void RoomJoinsARegionWithItsWalls()
    {
        AppRun.Started((cc, log) =>
        {
            Storey storey = cc.currentStorey;
            AppRun.Room(0, 0, 4, 3, 2.4f, 0.2f);
            // With one room drawn, this returns that room.
            ArchRoom room = cc.ForEachRoom(null, false);
            BuildingRegion a = BuildingRegion.FindOrCreate("A", false);
            // A second lookup by the same name gives back the same region rather than a new one.
            Assert.Same(a, BuildingRegion.FindOrCreate("A", false));
            a.Add(room, false);
            Assert.True(a.Contains(room));
            for (Wall w = storey.firstWall; w != null; w = w.nextWall)
                Assert.Contains(a, w.GetRegions());
            // The room plus its four walls.
            Assert.Equal(5, a.objects.Count);
            BuildingRegion.Delete(a, false);
            Assert.Empty(BuildingRegion.regions);
            Assert.Empty(room.GetRegions());
            for (Wall w = storey.firstWall; w != null; w = w.nextWall)
                Assert.Empty(w.GetRegions());
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J29: an object turned to within 10 degrees of a right angle snaps to it; further off it keeps its angle.
    [Fact]
    public void ObjectAngleSnapsToRightAngles()
    {
        Host.Reset();
        ObjectInfo obj = new GameObject("Chair").AddComponent<ObjectInfo>();
        // 87 is 3° off 90 and 189 is 9° off 180, so both snap; 75 is 15° off, so it stays; -4
        // snaps to 0, not to 360.
        Assert.Equal(90f, obj.SnapAngle(87f), 3);
        Assert.Equal(180f, obj.SnapAngle(189f), 3);
        Assert.Equal(75f, obj.SnapAngle(75f), 3);
        Assert.Equal(0f, obj.SnapAngle(-4f), 3);
        Host.Reset();
    }
}
