using UnityEngine;
using Xunit;

// Modes and the 3D view (J12-J14) and editing in 3D (J15-J18), through the started app's CameraController.
[Collection("Host")]
public class ModesAndEditingTests
{
    // J12: the toolbar's mode menu: Aerial refuses on an empty storey; with a room each item opens its mode
    // (modeStatus, 2D anti-aliasing); the aerial camera is placed over the middle of the bounds, far enough to see them.
    [Fact]
    public void ModeMenuSwitchesModesAndAerialViewFramesTheBounds()
    {
        // The storey is still empty here, so Aerial only notifies and the sketch mode (modeStatus
        // 1) stays.
        AppRun.Started((cc, log) =>
        {
            Toolbar bar = Toolbar.self;
            Click(bar.aerialModeButton);
            Assert.Contains("Notification: Storey is empty. Draw a wall first.", log.ToString());
            Assert.Equal(1, cc.modeStatus);
            // A 4 x 3 room gives Aerial something to frame and lets the other modes open.
            AppRun.Room(0, 0, 4, 3);
            Click(bar.walkModeButton);
            Assert.True(cc.walkThroughMode);
            Click(bar.aerialModeButton);
            Assert.True(cc.aerialMode);
            Assert.InRange(cc.mCamera.transform.position.y, 3f, 100f);     // above the room
            // The default bounds are wider than the room: 20 x 6 x 20 about the centre (0, 3, 0).
            Bounds b = cc.DefaultStoreyBounds();
            Assert.Equal(new Vector3(-10, 0, -10), b.min);
            Assert.Equal(new Vector3(10, 6, 10), b.max);
            Quaternion rotation = cc.mCamera.transform.localRotation;
            Vector3 pos = cc.CalculateAerialViewPos(b.min, b.max, 90f, 1f);
            // The last argument scales the stand-off: 2 gives twice the lift over the centre.
            Vector3 far = cc.CalculateAerialViewPos(b.min, b.max, 90f, 2f);
            Assert.Equal(rotation, cc.mCamera.transform.localRotation);   // the camera is left as it was
            Assert.Equal(0f, pos.x, 3);
            Assert.Equal(0f, pos.z, 3);
            // Worked: extents (10, 3, 10) have a magnitude of about 14.46, so pos.y must pass 3 +
            // 14.46 = 17.46.
            float lift = pos.y - b.center.y;
            Assert.True(lift > b.extents.magnitude, "the camera stands off by more than the bounds' radius");
            Assert.Equal(2f * lift, far.y - b.center.y, 3);

            Click(bar.sketchModeButton);
            Assert.Equal(1, cc.modeStatus);
            Assert.True(cc.sketchMode);
            // Sketch mode sets 8 anti-aliasing samples for the 2D plan.
            Assert.Equal(8, QualitySettings.antiAliasing);
            // (the Preview and Calculate plans need Resources UI_v2/PropertyAreaCanvas and AreaModule/Legends, absent
            // here: only their mode setters)
            cc.OnPreviewMode();
            Assert.True(cc.previewMode);
            cc.OnCalculateMode();
            Assert.Equal(5, cc.modeStatus);
            AppRun.NoException(log);
        }, newScene: true);
    }

    static void Click(MenuHelper.ItemView item)
    {
        item.button.onClick.Invoke();
        Host.Step(60);      // the items' next-frame calls and the camera's move
    }

    // J14: the debug keys, read in CameraController.Update: F12 toggles the FPS counter, T the automatic wall thickness.
    [Fact]
    public void DebugKeysToggleFpsAndAutoWallThickness()
    {
        AppRun.Started((cc, log) =>
        {
            // Compared with the start values, so the test holds whichever state the app starts in.
            bool fps = cc.fpsText.activeSelf, auto = cc.enableAutoWallThickness;
            // Both keys are down for one frame, then up: a single press, so each flag flips once.
            Input.SetKey(KeyCode.F12, true);
            Input.SetKey(KeyCode.T, true);
            Host.Step(1);
            Input.SetKey(KeyCode.F12, false);
            Input.SetKey(KeyCode.T, false);
            Host.Step(1);
            Assert.Equal(!fps, cc.fpsText.activeSelf);
            Assert.Equal(!auto, cc.enableAutoWallThickness);
        });
    }

    // J15: a tap selects the object; an object that is no building element is its own only "similar" object.
    [Fact]
    public void SelectSetsSelectedObjAndFindsSimilar()
    {
        AppRun.Started((cc, log) =>
        {
            GameObject parent = new GameObject("Furniture");
            GameObject chair = new GameObject("Chair");
            chair.transform.SetParent(parent.transform, false);
            cc.Select(chair);
            Assert.Same(chair, cc.selectedObj);
            // The chair is a bare GameObject, no building element, so the search returns it alone.
            Assert.Equal(new[] { chair }, new FindSimilarGameobject().Find(ApplyTo.BUILDING));
            cc.Select(null);
            Assert.Null(cc.selectedObj);
        });
    }

    // J16: the rotation ring is hit between the object's radius and radius + ring width, on the widget's plane.
    [Fact]
    public void RotationRingHitIsTheRingOnly()
    {
        // This test builds its own objects outside AppRun, so it starts and ends on a reset host.
        Host.Reset();
        GameObject go = new GameObject("RotationWidget");
        // A component added to an inactive object gets Awake and OnEnable only on activation, so
        // they run after innerShadow and outerShadow are set.
        go.SetActive(false);
        RotationWidget ring = go.AddComponent<RotationWidget>();
        ring.innerShadow = new GameObject("Inner").transform;
        ring.outerShadow = new GameObject("Outer").transform;
        go.SetActive(true);
        go.transform.position = new Vector3(0, 1, 0);
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);   // 1 x 1: radius sqrt(0.5)
        ring.UpdateObjectRadius(box);
        RaycastHit hit;
        // Worked: the cube's radius is sqrt(0.5) ≈ 0.707; x 0.5 lies inside it, x 0.85 past it but
        // on the ring, x 1.2 past the ring's outer edge.
        Assert.False(ring.Raycast(new Ray(new Vector3(0.5f, 5, 0), Vector3.down), out hit));        // on the object
        Assert.True(ring.Raycast(new Ray(new Vector3(0.85f, 5, 0), Vector3.down), out hit));        // on the ring
        Assert.Equal(new Vector3(0.85f, 1, 0), hit.point);
        // From y 5 down to the ring's plane at y 1 is 4, so a limit of 3 below misses.
        Assert.Equal(4f, hit.distance, 4);
        Assert.False(ring.Raycast(new Ray(new Vector3(1.2f, 5, 0), Vector3.down), out hit));        // outside it
        Assert.False(ring.Raycast(new Ray(new Vector3(0.85f, 5, 0), Vector3.down), out hit, 3f));   // too far
        // A ray along the plane never meets it.
        Assert.False(ring.Raycast(new Ray(new Vector3(0.85f, 5, 0), Vector3.right), out hit));      // parallel
        Host.Reset();
    }

    // J17: after an edit (a wall of a 4 x 3 room moved 1 m out), the next frame's LateUpdate settles the room
    // (its floor area follows) and closes the undo action the edit opened.
    [Fact]
    public void LateUpdateSettlesTheEditAndClosesTheUndoAction()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0, 0, 4, 3);
            cc.SetSketchActive(false);      // in the 3D view
            Host.Step(5);
            ArchRoom room = cc.ForEachRoom(null, false);
            Assert.Equal(3.9f * 2.9f, room.area, 2);
            Wall east = null;
            // dir.z above 0.9 picks the wall that runs towards +z.
            for (Wall w = cc.currentStorey.firstWall; w != null; w = w.nextWall)
                if (w.wallVecs[0].dir.z > 0.9f) east = w;      // drawn from (4, 0) to (4, 3)
            // The edit runs inside an open undo action, which the next frame's LateUpdate has to
            // close.
            UndoAction.Open(UndoType.MoveWall);
            // Mid-wall, from x 4 out to x 5.
            Assert.NotNull(east.MoveWall(new Vector3(5, 0, 1.5f), new Vector3(4, 0, 1.5f)));
            Assert.True(UndoAction.isOpen);
            Host.Step(1);
            Assert.False(UndoAction.isOpen);
            // Worked: 4.9 x 2.9 = 14.21 m², up from 3.9 x 2.9 = 11.31 m².
            Assert.Equal(4.9f * 2.9f, room.area, 2);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J18: applying a variant to an object locks it against later "apply to similar" changes; other scopes stay unlocked.
    [Fact]
    public void ApplyingAVariantSetsOnlyTheVariantLockBit()
    {
        AppRun.Started((cc, log) =>
        {
            ObjectInfo chair = new GameObject("Chair").AddComponent<ObjectInfo>();
            Assert.False(chair.HasLockBit(null, ApplyType.VARIANT));
            // Through ApplyType.VARIANT this sets LockMask.Variant, read back both ways below.
            chair.SetLockBit(null, ApplyType.VARIANT);
            Assert.True(chair.HasLockBit(null, ApplyType.VARIANT));
            Assert.True(chair.HasLockBit(ObjectInfo.LockMask.Variant));
            Assert.False(chair.HasLockBit(ObjectInfo.LockMask.TopMaterial));
            Assert.False(chair.HasLockBit(null, ApplyType.DOOR));
            // Clearing the bit by its mask undoes the lock set through the ApplyType.
            chair.SetLockBitTo(ObjectInfo.LockMask.Variant, false);
            Assert.False(chair.HasLockBit(null, ApplyType.VARIANT));
        });
    }
}
