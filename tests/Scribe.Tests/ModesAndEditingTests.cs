using System;
using System.IO;
using System.Runtime.CompilerServices;
using Scribe.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// Modes and the 3D view (J12-J14) and editing in 3D (J15-J18), through the Walkthrough scene's CameraController.
[Collection("Host")]
public class ModesAndEditingTests : IDisposable
{
    readonly string data = Path.Combine(Path.GetTempPath(), "scribe-view3d-" + Guid.NewGuid().ToString("N"));
    readonly string oldData = Environment.GetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH");
    readonly string oldResources = Environment.GetEnvironmentVariable("SCRIBE_RESOURCES_PATH");

    public ModesAndEditingTests()
    {
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH", data);
        Environment.SetEnvironmentVariable("SCRIBE_RESOURCES_PATH", Path.GetFullPath(Path.Combine(Here(), "../../Resources")));
        Host.Reset();
    }

    public void Dispose()
    {
        Host.Reset();
        Environment.SetEnvironmentVariable("SCRIBE_PERSISTENT_DATA_PATH", oldData);
        Environment.SetEnvironmentVariable("SCRIBE_RESOURCES_PATH", oldResources);
        try { Directory.Delete(data, true); } catch (IOException) { }
    }

    static string Here([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

    // The Walkthrough scene as example/ builds it, started, with an empty storey.
    static CameraController StartWalkthrough()
    {
        Scenes.Register();
        SceneManager.LoadScene(Scenes.Walkthrough);
        Host.Step(2);
        CameraController cc = CameraController.self;
        cc.currentStorey = Storey.newStorey;
        return cc;
    }

    // J12: the aerial camera is placed over the middle of the bounds, far enough to see them; the mode setters set modeStatus.
    [Fact]
    public void ModesSetModeStatusAndAerialViewFramesTheBounds()
    {
        CameraController cc = StartWalkthrough();
        Bounds b = cc.DefaultStoreyBounds();
        Assert.Equal(new Vector3(-10, 0, -10), b.min);
        Assert.Equal(new Vector3(10, 6, 10), b.max);
        Quaternion rotation = cc.mCamera.transform.localRotation;
        Vector3 pos = cc.CalculateAerialViewPos(b.min, b.max, 90f, 1f);
        Vector3 far = cc.CalculateAerialViewPos(b.min, b.max, 90f, 2f);
        Assert.Equal(rotation, cc.mCamera.transform.localRotation);   // the camera is left as it was
        Assert.Equal(0f, pos.x, 3);
        Assert.Equal(0f, pos.z, 3);
        float lift = pos.y - b.center.y;
        Assert.True(lift > b.extents.magnitude, "the camera stands off by more than the bounds' radius");
        Assert.Equal(2f * lift, far.y - b.center.y, 3);

        cc.OnSketchMode();
        Assert.Equal(1, cc.modeStatus);
        Assert.True(cc.sketchMode);
        cc.Apply2DAA(true);
        Assert.Equal(8, QualitySettings.antiAliasing);
        cc.OnPreviewMode();
        Assert.True(cc.previewMode);
        cc.OnCalculateMode();
        Assert.Equal(5, cc.modeStatus);
        cc.OnWalkthroughMode();
        Assert.True(cc.walkThroughMode);
        cc.OnAerialMode();
        Assert.True(cc.aerialMode);
    }

    // J14: the debug keys, read in CameraController.Update: F12 toggles the FPS counter, T the automatic wall thickness.
    [Fact]
    public void DebugKeysToggleFpsAndAutoWallThickness()
    {
        CameraController cc = StartWalkthrough();
        bool fps = cc.fpsText.activeSelf, auto = cc.enableAutoWallThickness;
        Input.SetKey(KeyCode.F12, true);
        Input.SetKey(KeyCode.T, true);
        Host.Step(1);
        Input.SetKey(KeyCode.F12, false);
        Input.SetKey(KeyCode.T, false);
        Host.Step(1);
        Assert.Equal(!fps, cc.fpsText.activeSelf);
        Assert.Equal(!auto, cc.enableAutoWallThickness);
    }

    // J15: a tap selects the object; an object that is no building element is its own only "similar" object.
    [Fact]
    public void SelectSetsSelectedObjAndFindsSimilar()
    {
        CameraController cc = StartWalkthrough();
        GameObject parent = new GameObject("Furniture");
        GameObject chair = new GameObject("Chair");
        chair.transform.SetParent(parent.transform, false);
        cc.Select(chair);
        Assert.Same(chair, cc.selectedObj);
        Assert.Equal(new[] { chair }, new FindSimilarGameobject().Find(ApplyTo.BUILDING));
        cc.Select(null);
        Assert.Null(cc.selectedObj);
    }

    // J16: the rotation ring is hit between the object's radius and radius + ring width, on the widget's plane.
    [Fact]
    public void RotationRingHitIsTheRingOnly()
    {
        GameObject go = new GameObject("RotationWidget");
        go.SetActive(false);
        RotationWidget ring = go.AddComponent<RotationWidget>();
        ring.innerShadow = new GameObject("Inner").transform;
        ring.outerShadow = new GameObject("Outer").transform;
        go.SetActive(true);
        go.transform.position = new Vector3(0, 1, 0);
        GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);   // 1 x 1: radius sqrt(0.5)
        ring.UpdateObjectRadius(box);
        RaycastHit hit;
        Assert.False(ring.Raycast(new Ray(new Vector3(0.5f, 5, 0), Vector3.down), out hit));        // on the object
        Assert.True(ring.Raycast(new Ray(new Vector3(0.85f, 5, 0), Vector3.down), out hit));        // on the ring
        Assert.Equal(new Vector3(0.85f, 1, 0), hit.point);
        Assert.Equal(4f, hit.distance, 4);
        Assert.False(ring.Raycast(new Ray(new Vector3(1.2f, 5, 0), Vector3.down), out hit));        // outside it
        Assert.False(ring.Raycast(new Ray(new Vector3(0.85f, 5, 0), Vector3.down), out hit, 3f));   // too far
        Assert.False(ring.Raycast(new Ray(new Vector3(0.85f, 5, 0), Vector3.right), out hit));      // parallel
    }

    // J17: the undo action opened by an edit is closed by CameraController.LateUpdate at the end of the frame.
    [Fact]
    public void LateUpdateClosesTheUndoAction()
    {
        StartWalkthrough();
        UndoAction.Open(UndoType.CreateWall);
        Assert.True(UndoAction.isOpen);
        Host.Step(1);
        Assert.False(UndoAction.isOpen);
    }

    // J18: applying a variant to an object locks it against later "apply to similar" changes; other scopes stay unlocked.
    [Fact]
    public void ApplyingAVariantSetsOnlyTheVariantLockBit()
    {
        StartWalkthrough();
        ObjectInfo chair = new GameObject("Chair").AddComponent<ObjectInfo>();
        Assert.False(chair.HasLockBit(null, ApplyType.VARIANT));
        chair.SetLockBit(null, ApplyType.VARIANT);
        Assert.True(chair.HasLockBit(null, ApplyType.VARIANT));
        Assert.True(chair.HasLockBit(ObjectInfo.LockMask.Variant));
        Assert.False(chair.HasLockBit(ObjectInfo.LockMask.TopMaterial));
        Assert.False(chair.HasLockBit(null, ApplyType.DOOR));
        chair.SetLockBitTo(ObjectInfo.LockMask.Variant, false);
        Assert.False(chair.HasLockBit(null, ApplyType.VARIANT));
    }
}
