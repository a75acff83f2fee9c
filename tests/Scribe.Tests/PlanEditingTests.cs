using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Walkthrough2D;
using Walkthrough2D.Sketch;
using Xunit;
using static AppRun;

// Editing the 2D plan after a new scene: dragging handles (J33), typed lengths (J34), notes (J36), deleting the
// selection (J37) and copy and paste (J38), through the sketch's own classes.
[Collection("Host")]
public class PlanEditingTests
{
    /// <summary>
    /// The tolerance is 1 cm, for joint and wall ends moved by the wall thickness.
    /// </summary>
    static bool Near(float a, float b) => Mathf.Abs(a - b) < 0.01f;

    // J33: dragging the north-east corner handle of a 4 m x 3 m room 1 m east moves the joint and the two walls' ends
    // with it; the room becomes a trapezoid. Auto wall thickness has made the outer walls 0.2 m thick, outwards (the
    // room's inner faces stay 0.05 m inside the drawn lines), so the corner joint is at (4.05, 3.05) and the room
    // inside is 2.9 m deep between z = 0.05 and 2.95, from x = 0.05 to the east wall's inner face, 0.1 m in from
    // its centre line (4.05, -0.05) -> (5.05, 3.05).
    [Fact]
    public void DraggingACornerHandleMovesTheJointAndResizesTheRoom()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            // The corner's joint sits at (4.05, 3.05), not at (4, 3), because the 0.2 m walls lie
            // outwards.
            WallJoint corner = Walls().SelectMany(w => w.GetJoints()).First(j => Near(j.pt.x, 4.05f) && Near(j.pt.z, 3.05f));
            Vector3 from = corner.pt, to = from + new Vector3(1f, 0f, 0f);
            // The handle is built by hand so the drag has a widget to move.
            HandleWidget widget = BaseEntity.Create().AddComponent<HandleWidget>();    // as HandleWidget.Create, without its
            widget.go = new GameObject("JointHandle");                                // prefab Minimap/JointHandlePrefab
            widget.SetPos(from);
            IMovable drag = new MoveWallJointWidget(corner, widget);
            // The same order as a pointer drag: the first move, a half-way move, the final move,
            // then the stop.
            drag.OnInitialMove(Vector3.zero, cc.sketch.structure);
            drag.Move(from + new Vector3(0.5f, 0f, 0f), cc.sketch.structure);
            drag.Move(to, cc.sketch.structure);
            drag.OnStop(to, cc.sketch.structure);
            Host.Step(5);

            // Only x and z follow the drag; the joint keeps its height.
            Assert.Equal(new Vector3(to.x, corner.pt.y, to.z), corner.pt);
            // && binds tighter than ||, so a wall counts when either of its ends is at the new
            // corner. Exactly two walls do.
            Assert.Equal(2, Walls().Count(w => Near(w.startPt.x, to.x) && Near(w.startPt.z, to.z) || Near(w.endPt.x, to.x) && Near(w.endPt.z, to.z)));
            // The east centre line runs 1 m in x over 3.1 m in z. A face 0.1 m from it is offset
            // in x by 0.1 * sqrt(10.61) / 3.1, about 0.105 m.
            float slant = 0.1f * Mathf.Sqrt(1f + 3.1f * 3.1f) / 3.1f;                  // the inner face's x offset from the centre line
            // The room's inner width at z = 0.05 (about 3.93 m) and at z = 2.95 (about 4.86 m).
            // Each is the centre line's x there, less the slant, less the west inner face at 0.05.
            float south = 4.05f + 0.1f / 3.1f - slant - 0.05f, north = 4.05f + 3f / 3.1f - slant - 0.05f;
            // The trapezoid's area is its mean width times its 2.9 m depth: about 4.40 * 2.9 ≈
            // 12.75 m².
            Assert.Equal((south + north) / 2f * 2.9f, cc.ForEachRoom(null, false).area, 2);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J34: a length typed for the room side of the 4 m wall, as DimensionEditHandler.ApplyValueChange hands it to
    // WallSide.SetLength (options 4 | 2): that side becomes 5 m, its far end moves out and the west wall follows it.
    // The outer walls are 0.2 m thick, outwards from the room's inner faces (auto wall thickness), so the south wall's
    // centre line is z = -0.05 and the west wall's is 0.1 m outside the side's end.
    [Fact]
    public void TypedSideLengthMovesTheEndAndTheNeighbouringWall()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            Wall south = Walls().First(w => Near(w.startPt.z, -0.05f) && Near(w.endPt.z, -0.05f));
            // Whether side 0 or side 1 faces the room depends on the wall's direction, so the side
            // is picked by its room being interior.
            WallSide inner = south.GetSide(0).room.isInterior ? south.GetSide(0) : south.GetSide(1);
            // 3.9 m is 4 m less 0.05 m at each end.
            Assert.Equal(3.9f, inner.Length(), 3);      // the inner faces stay 0.05 m inside the 4 m x 3 m lines
            inner.SetLength(5f, WhichEnd.End, 4 | 2);
            Host.Step(5);

            // Growing the side from 3.9 m to 5 m moves its far end 1.1 m.
            Assert.Equal(5f, inner.Length(), 3);
            Wall west = Walls().Single(w => Near(w.startPt.x, w.endPt.x) && w.startPt.x < 1f);
            Assert.Equal(-1.15f, west.startPt.x, 3);    // the side's end at 0.05 - 1.1, less half the 0.2 m wall
            // 5 m wide times the unchanged 2.9 m inner depth.
            Assert.Equal(5f * 2.9f, cc.ForEachRoom(null, false).area, 2);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J36: a note on the storey, related to the room and turned 45°, is written with the scene and read back with its
    // text, colour, angle, storey and room after it was deleted.
    [Fact]
    public void NoteIsSavedWithTheSceneAndReadBack()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            // The only room is the one just drawn.
            ArchRoom room = cc.ForEachRoom(null, false);
            Note note = Note.Create(new NoteInfo(false, "Custom", "Boiler", "Check the flue", "#000000", "#FFFF00"));
            note.RelateToStorey(cc.currentStorey);
            note.RelateToRoom(room);
            note.xformMeta.angle = 45f;
            Assert.Single(MainSystem.sceneNotes.GetNotesOnStorey(cc.currentStorey));
            ApexFormat w = new ApexFormat(Vector3.zero);
            Assert.True(w.StartSave(null, true));
            Assert.True(w.Write());
            byte[] bytes = w.Close();
            // With the note deleted, a note found after the read must come from the written bytes.
            MainSystem.sceneNotes.DeleteNote(note);
            Assert.Equal(0, MainSystem.sceneNotes.count);

            ApexFormat r = new ApexFormat(Vector3.zero);
            // The bytes are passed by ref.
            Assert.True(r.StartLoad(ref bytes));
            Assert.True(r.ReadVersion());
            Assert.True(r.Read(ReadType.Full, new List<string>()));
            Note read = Assert.Single(MainSystem.sceneNotes.Notes);
            // The background colour is the second colour string given to NoteInfo.
            Assert.Equal(("Boiler", "Check the flue", "#FFFF00"), (read.info.title, read.info.content, read.info.backgroundColor));
            Assert.Equal(45f, read.xformMeta.angle);
            Assert.Same(cc.currentStorey, read.storey);
            Assert.NotNull(read.room);
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J37: an interior wall selected in the sketch and the accordion's Delete (isDeleteSelectedObjectDirty): the
    // DeleteSelected runner deletes the wall with undo and clears the selection.
    [Fact]
    public void DeleteSelectedRemovesTheSelectedWallWithUndo()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            // An interior wall at x = 2 divides the 4 m x 3 m room.
            Wall mid = Wall.CreateWall(new Vector3(2f, 0f, 0f), new Vector3(2f, 0f, 3f), 0.1f, 2.4f, null, Wall.Option_SnapBoth | Wall.Option_FixNeighbouringLocks);
            Host.Step(5);
            // out of the sketch and back in: its generators make the wall references and their selectables
            cc.SetSketchActive(false);
            Host.Step(5);
            cc.SetSketchActive(true, false);
            cc.OnSketchMode();
            Host.Step(60);
            SketchStructure sketch = cc.sketch.structure;
            // The wall is selected through the plan's reference to it, as a tap on it would select
            // it.
            sketch.selectedObjects.Add(sketch.walls.First(r => r.wall == mid).GetSelectable());
            sketch.isDeleteSelectedObjectDirty = true;
            // The undo history is emptied first, so that CanUndo below can only come from this
            // delete.
            UndoAction.DeleteAll();
            new DeleteSelected().Update(sketch);       // one frame of the runner (the camera's object is inactive here)
            Host.Step(5);

            // Only the interior wall is gone; the 4 outer walls remain.
            Assert.Equal(4, Walls().Count);
            Assert.DoesNotContain(mid, Walls());
            Assert.Empty(sketch.selectedObjects);
            Assert.False(sketch.isDeleteSelectedObjectDirty);
            Assert.True(UndoAction.CanUndo());
            // With the divider gone, there is still a room.
            Assert.NotNull(cc.ForEachRoom(null, false));
            AppRun.NoException(log);
        }, newScene: true);
    }

    // J38: a door copied from one wall and pasted onto another is a new door on the target wall, of the same size.
    [Fact]
    public void CopiedDoorPastesAsANewDoorOnTheTargetWall()
    {
        AppRun.Started((cc, log) =>
        {
            AppRun.Room(0f, 0f, 4f, 3f);
            List<Wall> walls = Walls();
            Door door = Multiplayer.Instantiate(ReadIFC.self.doorRootPrefab, "Door", walls[0].transform, -1).GetComponent<Door>();
            // A 0.8 m wide, 2 m tall opening, from 1 m to 1.8 m along the wall.
            Opening opening = new Opening(walls[0]) { startDist = 1f, endDist = 1.8f, bottom = 0f, top = 2f };
            opening.AttachOpening(door, false);
            door.SetType(Door.Type.Single, 1, 0);
            Host.Step(5);

            CopyPasteController clipboard = cc.copyPasteController;
            clipboard.Copy(door.gameObject);
            Assert.True(clipboard.hasCopiedObject);
            GameObject pasted = clipboard.Paste(walls[2].gameObject);
            Host.Step(5);

            Assert.NotNull(pasted);
            // The paste returns a new object, not the copied door.
            Assert.NotSame(door.gameObject, pasted);
            Assert.Same(walls[2].transform, pasted.transform.parent);
            Opening copy = Assert.Single(walls[2].openings);
            Assert.Equal((1f, 1.8f, 0f, 2f), (copy.startDist, copy.endDist, copy.bottom, copy.top));
            // The original door stays on its wall.
            Assert.Single(walls[0].openings);
            // The scene now holds exactly two doors, the original and the pasted one.
            Assert.Equal(2, Object.FindObjectsOfType<Door>().Length);
            AppRun.NoException(log);
        }, newScene: true);
    }
}
