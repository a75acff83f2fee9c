using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.AreaModule;
using CalvoNex;
using Xunit;
using Object = UnityEngine.Object;

// The 2D plan (J30-J39), area calculation, preview and export (J40-J41), and the outside services and multiplayer (J42-J44).
[Collection("Host")]
public class PlanAndServicesTests
{
    // J30: Show cleans then runs each generator once; the player loop runs the runners every frame only while shown.
    [Fact]
    public void PlanControllerShowGeneratesOnceAndRunsRunnersWhileShown()
    {
        // The host is reset before and after, so the plan and its runners do not carry over to
        // other tests.
        Host.Reset();
        var log = new List<string>();
        var plan = new GameObject("Plan").AddComponent<RecordingPlan>();
        plan.log = log;
        // Show clears and generates at once, within the call, before any frame runs.
        plan.Show(new GameObject("Storey").transform, true);
        Assert.Equal(new[] { "clean", "generate" }, log);
        Assert.True(plan.isGenerated);
        Host.Step(2);
        // Each frame adds exactly one run.
        Assert.Equal(new[] { "clean", "generate", "run", "run" }, log);
        plan.Show(null, false);
        Host.Step(2);
        // Hiding cleans once, and no run is added in the frames after it.
        Assert.Equal(new[] { "clean", "generate", "run", "run", "clean" }, log);
        Assert.False(plan.isGenerated);
        Host.Reset();
    }

    // J31: the selection accordion reads its settings from sheet strings ("1_2_3").
    [Fact]
    public void SelectionSheetValuesParseToVectors()
    {
        Assert.Equal(new Vector3(1, 2, 3), (Vector3)IApexSerializableExtensions.ParseObject(typeof(Vector3), "1_2_3"));
        Assert.Equal(new Vector2(4, 5), (Vector2)IApexSerializableExtensions.ParseObject(typeof(Vector2), "4_5"));
    }

    // J32: a raw 43-degree wall direction with 45-degree intervals snaps to 45 degrees, keeping the dragged length.
    [Fact]
    public void DrawnWallSnapsToNearestAngleInterval()
    {
        Assembly app = typeof(Wall).Assembly;
        Type optionsType = app.GetType("Walkthrough2D.Sketch.WallDirectionOptions");
        // The null is wrapped in a one-element array so Activator uses the one-parameter
        // constructor; an args array of null alone would mean no arguments.
        object options = Activator.CreateInstance(optionsType, new object[] { null });
        Vector3 start = new Vector3(1, 0, 1);
        float a = 43f * Mathf.Deg2Rad;
        // The end is 2 m from the start at 43 degrees.
        Vector3 end = start + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 2f;
        // A 45-degree interval, with no other walls to snap to.
        optionsType.GetMethod("PopulateDirectables").Invoke(options, new object[] { 45, new List<WallVec>(), start, end - start, false });
        // The method is private static and is reached through reflection.
        MethodInfo snap = typeof(W2DUtils).GetMethod("GetXZAngleSnapPosition", BindingFlags.Static | BindingFlags.NonPublic);
        Vector3 snapped = (Vector3)snap.Invoke(null, new object[] { end, start, options });
        // The expected end keeps the 2 m length at 45 degrees: start + (1.414, 0, 1.414).
        Vector3 expected = start + new Vector3(1, 0, 1).normalized * 2f;
        Assert.True(Vector3.Distance(expected, snapped) < 1e-4f, snapped.ToString("f4"));
    }

    // J35: imperial room sizes as the room labels read and write them, with inches carried into feet.
    [Fact]
    public void ImperialRoomDimensionParsesValidatesAndFormats()
    {
        ImperialDimension d = ImperialDimension.Parse("12' 3\" x 10' 4\"");
        Assert.Equal(new[] { 12f, 3f, 10f, 4f }, new[] { d.w_feet, d.w_inches, d.h_feet, d.h_inches });
        Assert.Equal("12' 3\" x 10' 4\"", d.GetStringEquivalent());
        // With true, each dimension is followed by " max".
        Assert.Equal("12' 3\" max x 10' 4\" max", d.GetStringEquivalent(true));
        ImperialDimension carried = ImperialDimension.Parse("0' 30\" x 1' 12\"");
        carried.Validate();
        // Validate carries the inches: 30" becomes 2' 6" and 12" becomes 1', so 1' 12" becomes 2'
        // 0".
        Assert.Equal("2' 6\" x 2' 0\"", carried.GetStringEquivalent());
    }

    // J39: a drawn room is undone and redone as the toolbar's buttons do; the undo stack's node list: append,
    // insert before, remove from either end, walk both ways.
    [Fact]
    public void UndoRedoOfAWallAndUndoNodesLinkInOrder()
    {
        AppRun.Started((cc, log) =>
        {
            cc.SetSketchActive(false);      // in the 3D view
            Host.Step(5);
            Assert.False(UndoAction.CanUndo());
            // Option_UpdateUndo is what records the wall on the undo stack.
            Wall.CreateWall(new Vector3(0, 0, 0), new Vector3(4, 0, 0), 0.1f, 2.4f, null, Wall.Option_SnapBoth | Wall.Option_UpdateUndo);
            Host.Step(1);
            Assert.True(UndoAction.CanUndo());
            UndoAction.DoUndo();
            Host.Step(2);
            // The undo takes away the only wall.
            Assert.Null(cc.currentStorey.firstWall);
            Assert.True(UndoAction.CanRedo());
            UndoAction.DoRedo();
            Host.Step(2);
            Assert.NotNull(cc.currentStorey.firstWall);
            AppRun.NoException(log);

            var action = new UndoAction(UndoType.MoveWall);
            UndoNode a = new UndoNode(UndoType.MoveWall), b = new UndoNode(UndoType.MoveWall), c = new UndoNode(UndoType.MoveWall);
            a.AddToList(action);
            c.AddToList(action);
            // b is inserted before c, so the order is a, b, c from oldest to newest. Next(false)
            // steps newer and Next(true) steps older.
            b.AddToList(action, c);
            Assert.Same(a, action.oldestNode);
            Assert.Same(c, action.newestNode);
            Assert.Same(b, a.Next(false));
            Assert.Same(a, b.Next(true));
            Assert.True(b.IsInList(action));
            a.RemoveFromList(action);
            c.RemoveFromList(action);
            Assert.Same(b, action.oldestNode);
            Assert.Same(b, action.newestNode);
            // Once both ends are removed, b is alone and has no neighbour either way.
            Assert.Null(b.Next(true));
            Assert.Null(b.Next(false));
            Assert.False(a.IsInList(action));
        }, newScene: true);
    }

    // J40: the standard areas are found by their group names, and an element's area is its flat mesh area.
    [Fact]
    public void StandardAreasAndFlatMeshArea()
    {
        var nia = new AreaGroup("Net Internal Area", "NIA");
        var gia = new AreaGroup("Gross Internal Area", "GIA");
        // The null entry is skipped; groups are matched by name.
        StandardArea standard = StandardArea.GetStandardArea(new[] { gia, null, nia });
        Assert.Equal(0f, standard.NIA);
        // A group that is absent reads as 0, as does a group with no elements, here NIA.
        Assert.Equal(0f, standard.GEA);     // missing group

        var floor = new Mesh();
        floor.vertices = new[] { new Vector3(0, 0, 0), new Vector3(4, 0, 0), new Vector3(4, 0, 3), new Vector3(0, 0, 3) };
        // The two triangles cover the 4 m x 3 m quad, so the area is 12.
        floor.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        Assert.Equal(12f, floor.GetFlatMeshArea(), 3);
    }

    // J41: a capture writes <save path>ScreenShot/<name>2D|3D.png (by the preview's kind) at three times the frame size.
    [Fact]
    public void PreviewCaptureWritesTheScreenshotFile()
    {
        AppRun.Started((cc, log) =>
        {
            string dataFolder = Application.persistentDataPath;
            var camera = new GameObject("Capture").AddComponent<Camera>();
            cc.is2DPreview = false;
            // The file suffix follows is2DPreview: false writes plan3D, true writes plan2D.
            ScreenshotHandler.Capture(camera, dataFolder + "/", "plan", ScreenshotHandler.ImageFormat.PNG, 40, 30);
            cc.is2DPreview = true;
            ScreenshotHandler.Capture(camera, dataFolder + "/", "plan", ScreenshotHandler.ImageFormat.PNG, 40, 30);
            Assert.True(File.Exists(Path.Combine(dataFolder, "ScreenShot", "plan2D.png")));
            string file = Path.Combine(dataFolder, "ScreenShot", "plan3D.png");
            Assert.True(File.Exists(file));
            // LoadImage resizes the 2x2 texture to the size of the file.
            var image = new Texture2D(2, 2);
            Assert.True(image.LoadImage(File.ReadAllBytes(file)));
            // Three times the 40 x 30 frame gives 120 x 90.
            Assert.Equal(120, image.width);
            Assert.Equal(90, image.height);
            AppRun.NoException(log);
        });
    }

    // J42: the property address goes into the scene file as the Loqate XML and comes back from it.
    [Fact]
    public void PropertyAddressRoundTripsThroughTheSceneFormat()
    {
        AppRun.Started((cc, log) =>      // the scene format reads CameraController.self.ioDebugLevel
        {
            const string xml = "<Table><Columns><Column Name=\"Label\"/></Columns><Rows><Row Label=\"1 High St, Bath\"/></Rows></Table>";
            var saved = new GameObject("Address").AddComponent<AddressPropertyController>();
            saved.SetPropertyResponse(LoqateUtility.RetrieveResponse.ParseXML(xml));
            Assert.True(saved.hasAssignedAddress);

            byte[] bytes = WriteAddress(saved);
            var loaded = new GameObject("Loaded").AddComponent<AddressPropertyController>();
            var io = new ApexFormat(Vector3.zero, ApexDebugLevel.None);
            // The same stream is read back; the token comes first, ahead of the controller's data.
            Assert.True(io.StartLoad(ref bytes));
            Assert.Equal((short)Token.AddressProperty, io.ReadToken());
            loaded.Read(io);
            Assert.True(loaded.hasAssignedAddress);
            // Writing the loaded address again must give the same bytes, which makes the round
            // trip byte for byte.
            Assert.Equal(bytes, WriteAddress(loaded));

            loaded.ResetProperty();             // no address: an empty string, read back as none
            bytes = WriteAddress(loaded);
            Assert.True(io.StartLoad(ref bytes));
            io.ReadToken();
            // Reading into the controller that already had an address shows that an empty string
            // clears it.
            saved.Read(io);
            Assert.False(saved.hasAssignedAddress);
        });
    }

    // J43: without the scene's photo metadata, a room's photos come back as a 404 naming the scene.
    [Fact]
    public void RoomPhotosWithoutMetadataAnswer404()
    {
        var reader = new ScenePhotoReader();
        reader.SetScene("Cottage");
        reader.SetRoom("Kitchen");
        Assert.False(reader.HasRoom("Kitchen"));
        // .Value is read straight after the request, so the callback must run before
        // RequestCurrentRoom returns.
        ScenePhotoReader.SceneRoomPhotoResult? result = null;
        reader.RequestCurrentRoom(r => result = r);
        Assert.Equal(ScenePhotoReader.CODE404, result.Value.resultCode);
        Assert.Contains("Cottage", result.Value.resultString);
    }

    // J44: a recorded Pozyx track (mm, x/y/z) plays back as avatar positions in metres on the floor plane.
    [Fact]
    public void PozyxRecordingMovesAvatarsInMetresOnTheFloor()
    {
        Host.Reset();
        // The avatar prefab and the PhotonView must be in place before Pozyx's Start runs on the
        // first step.
        Multiplayer.self.playerPrefab = new GameObject("Avatar");
        var go = new GameObject("Pozyx");
        go.AddComponent<PhotonView>();
        Pozyx pozyx = go.AddComponent<Pozyx>();
        pozyx.calibration = new GameObject("Calibration").transform;
        Host.Step(1);       // Start
        // Millimetres become metres on the floor: x goes to x, y goes to z, and z is dropped. For
        // example 1000, 2000 becomes (1, 0, 2) and 9999 becomes 9.999.
        string csv = "FPS,10\nPOS,7,1000,2000,500\nPOS,8,-500,9999,250\n";
        Assert.True(pozyx.LoadData(new MemoryStream(Encoding.ASCII.GetBytes(csv)), null));
        pozyx.SetState(Pozyx.State.Playing);
        Host.Step(10);
        Assert.True(pozyx.isTracking);
        // Players are held statically, one per id, and are cleared by the reset at the end.
        Assert.Equal(2, Pozyx.players.Count);
        Assert.True(Vector3.Distance(new Vector3(1, 0, 2), Pozyx.GetPlayer("7").pos) < 1e-4f);
        Assert.True(Vector3.Distance(new Vector3(-0.5f, 0, 9.999f), Pozyx.GetPlayer("8").pos) < 1e-4f);
        Host.Reset();
    }

    static byte[] WriteAddress(AddressPropertyController address)
    {
        var io = new ApexFormat(Vector3.zero, ApexDebugLevel.None);
        Assert.True(io.StartSave(null, false));
        address.Write(io);
        // Close returns the written bytes.
        return io.Close();
    }

    class RecordingPlan : W2DController
    {
        public List<string> log;
        class Step : IGenerateWalkthrough2D, ICleanWalkthrough2D, IUpdateWalkthrough2D
        {
            public RecordingPlan owner;
            public void Generate(W2DStructure s) => owner.log.Add("generate");
            public void Clean(W2DStructure s) => owner.log?.Add("clean");
            public void Update(W2DStructure s) => owner.log.Add("run");
        }
        Step step;
        /// <summary>
        /// One Step instance serves both as a generator and as a runner, and it is created on first
        /// use.
        /// </summary>
        Step GetStep() => step ?? (step = new Step { owner = this });
        protected override IGenerateWalkthrough2D[] OnAdditionalGenerators() => new IGenerateWalkthrough2D[] { GetStep() };
        protected override IUpdateWalkthrough2D[] OnAdditionalRunners() => new IUpdateWalkthrough2D[] { GetStep() };
    }
}
