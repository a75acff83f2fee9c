/*
 * Lets the user drag a selection of rooms to a new position on their storey. StartMovingRooms
 * serialises the rooms, their walls and their objects into a byte stream, then builds one closed
 * ring of MovingRoomWall outlines per room. MoveRooms, called for each pointer position, deletes
 * the original walls on its first call, then computes an offset, snaps it and tests it for
 * collisions, and moves and colours a preview widget. EndMovingRooms pastes the saved stream back
 * at the final offset and merges the new walls into the scene. The static fields hold the state
 * for one move at a time, so calls must run in the order Start, Move repeatedly, End.
 */
using System.Collections.Generic;
using UnityEngine;

public class MovingRoom
{
    /// <summary>
    /// Set to true by EndMovingRooms; nothing shown here resets it.
    /// </summary>
    public static bool roomHasMoved { get; set; }
    /// <summary>
    /// Half-transparent reddish tint for the preview while the offset collides; goodColor is the
    /// greenish tint used otherwise.
    /// </summary>
    static Color     badColor  = new Color(   1,   0.5f, 0.5f, 0.5f);
    static Color     goodColor = new Color(0.5f,     1f, 0.5f, 0.5f);
    /// <summary>
    /// Taken from CameraController in StartMovingRooms; CreateMesh, ClearMesh and the move methods
    /// all draw into or move this one object.
    /// </summary>
    static GameObject widget;

    string        name;
    /// <summary>
    /// Head of a circular chain of MovingRoomWall built by StartMovingRoom; walk it only through
    /// NextWall, which guards against broken links.
    /// </summary>
    MovingRoomWall firstWall;

    /// <summary>
    /// Non-null from StartMovingRooms until EndMovingRooms; IsMoving and most static methods use
    /// this as the "move in progress" test.
    /// </summary>
    static List <MovingRoom> movingRooms = null;
    /// <summary>
    /// Walls that StartMovingRoom marks for removal; MoveRooms deletes them on its first call and
    /// then sets this to null.
    /// </summary>
    static List <Wall>      wallsToDelete = null;
    /// <summary>
    /// Snapshot written by WriteSelectedRooms and consumed by ReadRooms; EndMovingRooms sets it to
    /// null afterwards.
    /// </summary>
    static byte [] dataStream = null;

    /// <summary>
    /// Storey of the first selected room; ReadRooms does nothing while it is null, and AddToMesh
    /// takes its elevation from it.
    /// </summary>
    public static Storey storey = null;
    static Vector3 movingStartPos   = Vector3.zero;
    /// <summary>
    /// Its x is set to float.MaxValue at start, so the first MoveRooms point never equals it and is
    /// never skipped.
    /// </summary>
    static Vector3 movingPrevPos    = Vector3.zero;
    /// <summary>
    /// Pointer displacement from movingStartPos, possibly adjusted by snapping; EndMovingRooms
    /// pastes the rooms at this offset.
    /// </summary>
    public static Vector3 movingOffset  = Vector3.zero;
    /// <summary>
    /// False until the first MoveRooms call has deleted the original walls and built the preview
    /// mesh.
    /// </summary>
    public static bool hasMovingStarted = false;

    public static bool IsMoving()
    {
        return movingRooms != null;
    }

    public MovingRoom(ArchRoom room)
    {
        name = room.roomName;
    }

	public static void ClearMesh()
	{
        Mesh mesh = Utils.GetObjectMesh(widget, false);
        if (mesh != null)
        {
            mesh.Clear();
        }
    }

    /// <summary>
    /// Returns firstWall for a null argument, otherwise the following wall. It returns null when
    /// the ring wraps back to firstWall or when a link is not mutual (next.prev differs). For
    /// example, in the ring A→B→C→A, the calls give null→A, A→B, B→C, and C→null.
    /// </summary>
    public MovingRoomWall NextWall(MovingRoomWall wall)
    {
        if (wall == null)                                   return firstWall;
        if (wall.next == null || wall.next.prev != wall)    return null;
        wall = wall.next;
        if (wall == firstWall)                              return null;
        return wall;
    }

    /// <summary>
    /// Counts by walking NextWall from null; the ring A→B→C gives 3, and a room with no walls gives
    /// 0.
    /// </summary>
    public int GetNumWalls()
    {
        int num = 0;
        MovingRoomWall w = null;
        while ((w = NextWall(w)) != null)
        {
            num++;
        }
        return num;
    }

    /// <summary>
    /// Dereferences movingRooms, so call it only while a move is in progress.
    /// </summary>
    public static int GetTotalNumWalls()
    {
        int num = 0;
        for (int r = 0; r < movingRooms.Count; r++)
        {
            num += movingRooms[r].GetNumWalls();
        }
        return num;
    }

    /// <summary>
    /// Saves everything a move needs into dataStream and returns false if the save cannot start or
    /// Close yields no data. Walls are written before rooms, and rooms before their objects. When
    /// copyRoom is false, the room objects are also removed from the scene, and length locks that
    /// tie surrounding walls to the moved walls are released.
    /// </summary>
    public static bool WriteSelectedRooms(List<ArchRoom> rooms, bool copyRoom)
    {
        ApexFormat apex = new ApexFormat(Vector3.zero, ApexDebugLevel.None);
        if (! apex.StartSave(null, false))
        {
            return false;
        }

        // Interior flags are included in the stream; ReadRooms sets the same option so the reader
        // expects them.
        apex.saveAndLoadInteriorFlags = true;

        // Passed unchanged to every Write call in this method.
        short ioFlags = ApexFormat.isCreating;

        // pass 1: gather all walls connected to selected rooms
        ArchRoom room;
        // A wall shared by two selected rooms is reached from both rooms, so the Contains check
        // keeps each wall once.
        List<Wall> writtenWalls = new List<Wall>();
        for (int r = 0; r < rooms.Count; r++)
        {
            room = rooms[r];
            WallVec wv = null;
            while ((wv = room.ForEachWallVec(wv)) != null)
            {
                if (!writtenWalls.Contains(wv.wall))
                {
                    writtenWalls.Add(wv.wall);
                }
            }
        }

        // pass 2: write selected rooms and all walls connected to them
        List<WallVec> unlockWallVecs = new List<WallVec>();
        for (int i = 0; i < writtenWalls.Count; ++i)
        {
            Wall wall = writtenWalls[i];

            for (int v = 0; v < 2; ++v)
            {
                WallVec wv = wall.wallVecs[v];
                // For a side whose room is not selected, a locked opposite side is queued for
                // unlocking. Unlocking waits until every write has finished, so the locks are
                // still present when the walls are saved.
                if (! rooms.Contains(wv.room) && wv.otherWay.IsLocked())
                {
                    unlockWallVecs.Add(wv.otherWay);
                }

                // save neighbours
                if (! wv.isInterior)
                {
                    if (wv.nextInRoom.IsLocked())
                    {
                        // exterior neighbours in same room (also affects neigbours of 'other way' wallvec)
                        unlockWallVecs.Add(wv.nextInRoom);
                    }
                    if (wv.prevInRoom.IsLocked())
                    {
                        // exterior neighbours in same room (also affects neigbours of 'other way' wallvec)
                        unlockWallVecs.Add(wv.prevInRoom);
                    }
                }
            }

            // Each gathered wall is written once, after its lock neighbours have been queued.
            wall.Write(apex, ioFlags, true, false, true);
        }

        for (int r = 0; r < rooms.Count; r++)
        {
            rooms[r].Write(apex, ioFlags, true);
        }

        List<ObjectInfo> movedObjects = new List<ObjectInfo>();
        for (int r = 0; r < rooms.Count; r++)
        {
            room = rooms[r];

            ObjectInfo prevObj = null;
            // The next object is fetched before prevObj is written, so the walk keeps going from
            // prevObj whatever the write does.
            ObjectInfo obj = room.ForEachObject(null, false);
            while (obj != null)
            {
                prevObj = obj;
                obj = room.ForEachObject(prevObj, false);

                WallSide wallSide = prevObj.GetWallSide();
                if (wallSide != null)
                {
                    // An object mounted on a wall side is wrapped in CurrentWall and
                    // CurrentWallSideIndex groups, so the stream records which wall and which side
                    // it belongs to. The groups are closed in reverse order after the object is
                    // written.
                    apex.WriteGroupStart(Token.CurrentWall, wallSide.wall.gameObject, -1);

                    prevObj.parentWallRef.Set(wallSide);
                    int currentWallSideIndex = prevObj.parentWallRef.GetIndexWithinWall();
                    apex.WriteGroupStart(Token.CurrentWallSideIndex, null, currentWallSideIndex);
                }

                prevObj.Write(apex, ioFlags, true);

                if (wallSide != null)
                {
                    apex.WriteGroupEnd(Token.CurrentWallSideIndex);
                    apex.WriteGroupEnd(Token.CurrentWall);
                }

                if (! copyRoom)
                {
                    Stairs stairs = prevObj.GetStairs();
                    // Stairs that report WasAutoCreated are saved but not removed with the other
                    // objects.
                    bool ignore = (stairs != null && stairs.WasAutoCreated());

                    // delete the object regardless of whether it is inside or
                    // outside the room's bounds
                    if (!ignore)
                    {
                        movedObjects.Add(prevObj);
                    }
                }
            }
        }

        // Removal runs only after all rooms have been walked, so no room's object list changes
        // during the writing loop.
        for (int i = 0; i < movedObjects.Count; i++)
        {
            CameraController.self.RemoveObject(movedObjects[i].gameObject, true);
        }

        // unlock wall vecs that were locked to the moved walls
        for (int i = 0; i < unlockWallVecs.Count; ++i)
        {
            unlockWallVecs[i].UnlockLength(false);
        }

        // The stream comes from Close; a null result makes the method report failure.
        dataStream = apex.Close();
        return dataStream != null;
    }

    /// <summary>
    /// Pastes dataStream into storey at the given offset and merges the new walls into the existing
    /// plan. Only the first maxWallMerge new walls are transform-updated and merge-tested in each
    /// loop; for example, with 40 new walls and a limit of 25, walls 25 to 39 are skipped by those
    /// loops.
    /// </summary>
    public static void ReadRooms(Vector3 offset)
    {
        if (storey == null)
        {
            return;
        }

        // unlock original walls
        WallVec.UnlockPendingFailedLocks();

        // read new stuff
        ApexFormat apex = new ApexFormat(offset, ApexDebugLevel.None);
        // StartLoad receives dataStream by reference; if it fails, nothing is pasted.
        if (! apex.StartLoad(ref dataStream, "Dropping moved rooms"))
        {
            return;
        }

        // The reader collects every wall it creates in this list, and all the later passes work
        // from it.
        apex.newWalls = new List<Wall>();
        apex.saveAndLoadInteriorFlags = true;
        apex.addUndoForObjectsWhenReading = true;
        // The storey group is pushed around Read so the pasted content is placed in the moving
        // storey.
        apex.PushGroup(Token.CurrentStorey, storey.gameObject);
        apex.Read(ReadType.Paste);
        apex.PopGroup();
        apex.Close();

        int len;
        int maxWallMerge = CameraController.self.maxWallMerge;

        // update all walls - so corners are up to date
        len = Mathf.Min(apex.newWalls.Count, maxWallMerge);
        // All transforms are refreshed before any merging, so corner positions are current when
        // ConsiderMerging compares walls.
        for (int i = 0; i < len; ++i)
        {
            apex.newWalls[i].UpdateTransform();
        }

        // consider merging new walls into room
        len = Mathf.Min(apex.newWalls.Count, maxWallMerge);
        for (int i = 0; i < len; ++i)
        {
            Wall wall = apex.newWalls[i];
            if (BaseObject.IsValid(wall))
            {
                wall.wallVecs[0].ConsiderMerging(null, true, false, false, false);
                wall.wallVecs[1].ConsiderMerging(null, true, false, false, false);
            }
        }

        // delete new walls that didn't merge well
        for (int i = apex.newWalls.Count - 1; i >= 0; --i)
        {
            Wall wall = apex.newWalls[i];
            if (! BaseObject.IsValid(wall))
            {
                Wall.DeleteWall(wall);
                apex.newWalls.RemoveAt(i);

                len = Mathf.Min(apex.newWalls.Count, maxWallMerge);
            }
        }

        // update rough outlines of rooms affected by new walls
        ArchRoom room;
        for (int i = 0; i < len; ++i)
        {
            Wall wall = apex.newWalls[i];
            for (int v = 0; v < 2; ++v)
            {
                room = wall.wallVecs[v].room;
                // Only rooms with zero area get their rough outline rebuilt here.
                if (room != null && room.area == 0)
                {
                    room.UpdateRoughOutline();
                }
            }
        }

        // start each room at a wall vec away from the new walls
        const float TOL = 0.001f;
        room = storey.firstRoom;
        for ( ; room != null; room = room.nextRoom)
        {
            WallVec start = room.firstWallVec;
            if (start == null)
            {
                continue;
            }

            WallVec wv = start;
            do
            {
                Curve curve = wv.curve;

                int n = 0;
                for (; n < len; ++n)
                {
                    Wall wall = apex.newWalls[n];
                    float distLimit = (wv.wall.thickness + wall.thickness) / 2 + TOL;

                    if (curve.GetDistanceFromCurve(wall.offsetStartPt) <= distLimit ||
                        curve.GetDistanceFromCurve(wall.offsetEndPt)   <= distLimit)
                    {
                        break;
                    }
                }
                if (n >= len)
                {
                    room.firstWallVec = wv;
                    break;
                }

                WallVec nextInRoom = wv.nextInRoom;
                // A non-mutual nextInRoom link would break the do-while ring walk, so the walk
                // logs an error and stops for this room.
                if (nextInRoom == null || nextInRoom.prevInRoom != wv)
                {
                    Utils.LogError("MovingRoom.ReadRooms: avoiding infinite loop");
                    break;
                }
                wv = nextInRoom;
            } while (wv != start);
        }

        // PreMergeWalls runs once for the storey before the final per-wall merge.
        Wall.PreMergeWalls(storey);

        // merge new walls into the scene
        len = Mathf.Min(apex.newWalls.Count, maxWallMerge);
        for (int i = 0; i < len; ++i)
        {
            Wall wall = apex.newWalls[i];
            if (BaseObject.IsValid(wall))
            {
                // Each wall is added to recentUpdatedArea before it is merged, and walls made
                // invalid by the earlier merges are skipped.
                MainSystem.recentUpdatedArea.AddWall(wall, false);
                wall.MergeIntoScene();
            }
        }
    }

    /// <summary>
    /// Begins a move of the given rooms from startPos. It does nothing for a null or empty list, or
    /// if a move is already running. With copyRoom true, the originals are neither hidden nor
    /// deleted. updateUndo opens a long MoveRoom undo action; nothing in this class closes it.
    /// </summary>
    public static void StartMovingRooms(List<ArchRoom> rooms, Vector3 startPos, bool copyRoom = false, bool updateUndo = true)
    {
        if (rooms == null || rooms.Count == 0)
        {
            return;
        }

        if (movingRooms != null)
        {
            return;
        }

        Wall.MergeLog("\nStartMovingRooms");

        if (! copyRoom)
        {
            // hide work plane
            CameraController.self.markerWidget.SetActive(false);
        }

        // clear flags
        Wall wall = null;
        // Every wall in the scene loses IsMoving and has each side's current interior state copied
        // into WasInterior. Only after that does the next loop set IsMoving on the selected walls,
        // so stale flags from earlier moves cannot remain.
        while ((wall = CameraController.self.ForEachWall(wall)) != null)
        {
            wall.ClearBit(WallFlags.IsMoving);
            for (int v = 0; v < 2; ++v)
            {
                wall.wallVecs[v].SetBitTo(WallVecFlags.WasInterior, wall.wallVecs[v].isInterior);
            }
        }

        // then set flags affected by this move
        for (int r = 0; r < rooms.Count; ++r)
        {
            ArchRoom room = rooms[r];
            WallVec wv = null;
            while ((wv = room.ForEachWallVec(wv)) != null)
            {
                wv.wall.SetBit(WallFlags.IsMoving);
            }

            room.RemoveAllDampness();
        }

        if (updateUndo)
        {
            UndoAction.StartLongAction();
            UndoAction.Open(UndoType.MoveRoom);
        }

        storey = rooms[0].storey;

        // show moving rooms widget
        widget = CameraController.self.movingRoomsWidget;
        widget.SetActive(true);
        widget.transform.localPosition = Vector3.zero;

        widget.layer = (CameraController.self.is2DMode ? UnityLayer.Sketch : UnityLayer.Architectural);

        // A mesh is attached here if the widget has none, because CreateMesh and ClearMesh return
        // early without one.
        Mesh mesh = Utils.GetObjectMesh(widget, false);
        if (mesh == null)
        {
            mesh = new Mesh();
            Utils.SetObjectMesh(widget, mesh, null);
        }

        // start moving
        movingRooms      = new List<MovingRoom>();
        movingStartPos   = startPos;
        movingPrevPos.x  = float.MaxValue;
        movingOffset     = Vector3.zero;
        wallsToDelete    = new List<Wall>();
        hasMovingStarted = false;

        if (! WriteSelectedRooms(rooms, copyRoom))
        {
            return;
        }

        for (int r = 0; r < rooms.Count; ++r)
        {
            StartMovingRoom(rooms[r], rooms, startPos, copyRoom, updateUndo);
        }
    }

    /// <summary>
    /// Builds one room's MovingRoomWall ring and adds it to movingRooms. Each MovingRoomWall covers
    /// a run of consecutive sides joined by ShouldMerge. For sides a,b,c,d where only a and b
    /// merge, it creates (a..b), (c..c) and (d..d). lastWV marks the end of the run just covered,
    /// so the following sides are skipped until it is reached. firstSaved stops the walk when it
    /// comes back to the start of the first run.
    /// </summary>
    static void StartMovingRoom(ArchRoom room, List<ArchRoom> rooms, Vector3 startPos, bool copyRoom = false, bool updateUndo = true)
    {
        MovingRoom movRoom = new MovingRoom(room);
        movingRooms.Add(movRoom);

        WallVec firstWV    = null;
        WallVec firstSaved = null;
        WallVec lastWV     = null;
        MovingRoomWall prevMWall = null;

        bool isFirst = true;
        WallVec wv;
        while ((wv = room.ForEachWallVec(firstWV)) != null && wv != firstSaved)
        {
            firstWV = wv;

            // skip over walls already saved
            if (lastWV != null)
            {
                if (firstWV == lastWV)
                {
                    lastWV = null;
                }
                continue;
            }

            // back up to beginning of merged group
            WallVec prevWV = firstWV;

            // Only the first side backs up, against the room direction, to the start of its merged
            // run. Each later run starts straight after the previous one. The loop also stops at a
            // non-mutual link.
            if (isFirst)
            {
                isFirst = false;

                for ( ; prevWV != null && prevWV.prevInRoom != firstWV; prevWV = prevWV.prevInRoom)
                {
                    if (!prevWV.otherWay.ShouldMerge(prevWV.prevInRoom.otherWay))
                    {
                        break;
                    }

                    if (prevWV.prevInRoom.nextInRoom != prevWV)
                    {
                        break;
                    }
                }

                firstSaved = prevWV;
            }

            // step forwards as far as possible
            lastWV = firstWV;
            for ( ; lastWV != null && lastWV.nextInRoom != firstWV; lastWV = lastWV.nextInRoom)
            {
                if (!lastWV.ShouldMerge(lastWV.nextInRoom))
                {
                    break;
                }

                if (lastWV.nextInRoom.prevInRoom != lastWV)
                {
                    break;
                }
            }

            // create moving wall
            MovingRoomWall movWall = new MovingRoomWall(prevWV, lastWV, rooms);
            // The first wall becomes the head. Each later wall is linked after the previous one
            // and back to the head, so the ring is closed after every addition. A single wall has
            // no links, and NextWall then yields just that wall.
            if (movRoom.firstWall == null)
            {
                movRoom.firstWall = movWall;
            }
            else
            {
                prevMWall.SetNext(movWall);
                movWall.SetNext(movRoom.firstWall);
            }
            prevMWall = movWall;

            if (!copyRoom)
            {
                // update recent area
                WallVec wv2 = prevWV;
                do
                {
                    // The wall is marked for deletion if the far side has no room, if that room is
                    // not interior, or if that room is selected too. Otherwise the wall stays,
                    // because it still bounds a room left behind, and it is recorded in
                    // recentUpdatedArea.
                    if ((wv2.otherWay.room == null) || !wv2.otherWay.room.isInterior || rooms.Contains(wv2.otherWay.room))
                    {
                        if (! wallsToDelete.Contains(wv2.wall))
                        {
                            wallsToDelete.Add(wv2.wall);
                        }
                    }
                    else
                    {
                        MainSystem.recentUpdatedArea.AddWall(wv2.wall, false);
                    }

                    if (wv2 == lastWV)
                    {
                        break;
                    }
                    wv2 = wv2.nextInRoom;
                } while (true);
            }

            // A one-side run clears lastWV at once, so the next iteration is not treated as a
            // skip.
            if (lastWV == firstWV)
            {
                lastWV = null;
            }
        }
    }

    /// <summary>
    /// Finishes a move: it pastes the stream at movingOffset, unlinks the rings, clears the shared
    /// state and hides the preview. It then calls PostMergeWalls to complete the merge begun in
    /// ReadRooms.
    /// </summary>
    public static void EndMovingRooms()
    {
        if (movingRooms == null)
        {
            return;
        }

        Wall.MergeLog("\nEndMovingRooms, " + GetTotalNumWalls());

        ReadRooms(movingOffset);

        // destroy saved data
        dataStream = null;

        // clean up
        for (int i = 0; i < movingRooms.Count; ++i)
        {
            MovingRoomWall prevW = null;
            MovingRoomWall w = null;
            // Unlinking trails one wall behind the cursor, because NextWall still needs the
            // current wall's link to advance.
            do
            {
                // free up memory
                if (prevW != null) prevW.SetNext(null);

                prevW = w;
                w = movingRooms[i].NextWall(w);
            } while (w != null);

            movingRooms[i].firstWall = null;
        }
        movingRooms = null;
        storey = null;

        widget.SetActive(false);
        roomHasMoved = true;

        ClearMesh();

        Wall.PostMergeWalls();
    }

    /// <summary>
    /// Handles one pointer position. It finds the offset, snaps it and tests it for collisions,
    /// colours the preview red or green, and moves the preview. A negative snapDist is replaced
    /// with 0.25. Any exception is logged rather than passed on.
    /// </summary>
    public static void MoveRooms(Vector3 newPt, float snapDist = -1)
    {
        if (movingRooms == null)
        {
            return;
        }

        // unchanged ignored for better performance
        if (newPt == movingPrevPos) return;
        movingPrevPos = newPt;

        if (snapDist < 0)
        {
            const float DEFAULT_SNAP_DIST = 0.25f;
            snapDist = DEFAULT_SNAP_DIST;
        }

        try
        {
            // On the first real movement, the original walls are deleted and the preview mesh is
            // built. Until then, the walls remain in place.
            if (!hasMovingStarted)
            {
                // Walls marked for deletion are deleted once moving has started.
                if (wallsToDelete != null)
                {
                    for (int w = 0; w < wallsToDelete.Count; ++w)
                    {
                        Wall.DeleteWall(wallsToDelete[w]);
                    }
                }
                wallsToDelete = null;

                CreateMesh();
                hasMovingStarted = true;
            }

            // IsIntersecting takes the offset by reference and may replace it with a snapped
            // value, which is then used for the preview.
            movingOffset = newPt - movingStartPos;

            Color newColor;
            if (IsIntersecting(ref movingOffset, true, snapDist))
            {
                newColor = badColor;
            }
            else
            {
                newColor = goodColor;
            }

            Material mat = Utils.GetObjectMaterial(widget, false);
            Color oldColor = mat.GetColor("_Colour");
            // The shader's "_Colour" property is written only when the colour actually changes.
            if (newColor != oldColor)
            {
                mat.SetColor("_Colour", newColor);
            }

            MoveRoomsWithoutSnap(movingOffset);
        }
        catch (System.Exception e)
        {
            Utils.LogError("MoveRooms: " + e);
        }
    }

    /// <summary>
    /// The preview mesh is built around the unmoved outlines, so moving the widget transform shifts
    /// all of it at once. Curved walls also get their arc centres updated.
    /// </summary>
    static void MoveRoomsWithoutSnap(Vector3 offset)
    {
        widget.transform.localPosition = offset;
        for (int r = 0; r < movingRooms.Count; ++r)
        {
            movingRooms[r].MoveRoomWithoutSnap(offset);
        }
    }

    void MoveRoomWithoutSnap(Vector3 offset)
    {
        MovingRoomWall wall = null;
        while ((wall = NextWall(wall)) != null)
        {
            if (wall.curve.IsCurved())
            {
                // Each call computes from origArcCentre, so repeated calls replace the offset
                // instead of adding to it.
                wall.curve.arcCentre = wall.origArcCentre + offset;
            }
        }
    }

    /// <summary>
    /// Places the preview at offset and asks every moving wall whether it collides and how far it
    /// would need to snap. It keeps the smallest snap, plus a second snap whose direction is not
    /// parallel to the first. If doSnap is set and a snap exists, it shifts offset and calls itself
    /// once with snapping off to test the final position. Otherwise it returns whether any wall
    /// collided; with doSnap false, it returns at the first collision.
    /// </summary>
    static bool IsIntersecting(ref Vector3 offset, bool doSnap, float snapDist)
    {
        MoveRoomsWithoutSnap(offset);

        MovingRoomWall snapWall = null;
        WallVec        snapOutsideWV = null;
        Vector3        prevSnapDir   = Vector3.zero;
        Vector3        prevSnapDir2  = Vector3.zero;
        float          prevSnapDist  = float.MaxValue;
        float          prevSnapDist2 = float.MaxValue;
        bool           isColliding   = false;

        for (int r = 0; r < movingRooms.Count; ++r)
        {
            MovingRoom room = movingRooms[r];
            MovingRoomWall wall = null;
            while ((wall = room.NextWall(wall)) != null)
            {
                bool isIntersect;
                Vector3 snapDir;
                float snapAmount;
                WallVec outsideWV;
                if (wall.IsIntersecting(offset, doSnap, snapDist, out isIntersect, out snapDir, out snapAmount, out outsideWV))
                {
                    isColliding = true;
                    if (!doSnap)
                    {
                        return true;
                    }
                }

                if (isIntersect)
                {
                    float absSnapD = Mathf.Abs(snapAmount);
                    // Snap amounts keep their sign, and only their magnitudes are compared. When
                    // the best snap is replaced by one in a non-parallel direction, the old best
                    // becomes the second candidate.
                    if (absSnapD < Mathf.Abs(prevSnapDist))
                    {
                        snapWall = wall;
                        snapOutsideWV = outsideWV;

                        if (prevSnapDir == Vector3.zero || !Utils.AlmostParallel(snapDir, prevSnapDir))
                        {
                            prevSnapDir2 = prevSnapDir;
                            prevSnapDist2 = prevSnapDist;
                        }

                        prevSnapDir = snapDir;
                        prevSnapDist = snapAmount;

                    }
                    else if (absSnapD < Mathf.Abs(prevSnapDist2) && !Utils.AlmostParallel(snapDir, prevSnapDir))
                    {
                        prevSnapDir2 = snapDir;
                        prevSnapDist2 = snapAmount;
                    }
                }
            }
        }

        // check for snap using corners
        if (doSnap && prevSnapDist != float.MaxValue)
        {
            SettingsController settings = CameraController.self.settings;

            float outerThickness = settings.outerWallThickness.GetBaseUnitValue();

            Vector3 offsetSnap = prevSnapDist * prevSnapDir;
            Vector3 newOffset = offsetSnap;

            // are there two snap directions? are they perp ?
            if (prevSnapDist2 != float.MaxValue)
            {
                Vector3 offsetSnap2 = prevSnapDist2 * prevSnapDir2;
                Vector3 perp = Utils.Clock90(prevSnapDir);
                Vector3 perp2 = Utils.Clock90(prevSnapDir2);

                // Lines through each snap offset, perpendicular to its direction, meet at an
                // offset that satisfies both snaps. For directions x and z with amounts 0.1 and
                // 0.2, the result is (0.1, 0, 0.2).
                Utils.IsectRaysXZ(out newOffset, offsetSnap, perp, offsetSnap2, perp2);
            }
            else
            {
                bool snappedToZeroLengthWall = false;
                Vector3 snapWallStart, snapWallEnd;
                Vector3 outsideWallStart;
                Vector3 outsideWallEnd;

                MovingRoomWall prevWall = snapWall.prev;
                WallVec outsidePrevWall = snapOutsideWV.otherWay.prevInRoom;
                // The corner counts as a zero-length wall when the previous moving wall and the
                // outside side before the snap side are both straight, are antiparallel, are not
                // parallel to snapWall, and the outside side has a wallSide. Corner points are
                // then taken from those walls, not from snapWall's own ends.
                if (!prevWall.curve.IsCurved() && !outsidePrevWall.IsCurved() &&
                    Utils.AlmostParallel(prevWall.dir, outsidePrevWall.dir, 0.001f) &&
                    !Utils.AlmostParallel(prevWall.dir, snapWall.dir, 0.001f) && Vector3.Dot(prevWall.dir, outsidePrevWall.dir) < 0.0f &&
                    outsidePrevWall.wallSide != null)
                {
                    snappedToZeroLengthWall = true;
                }

                if (snappedToZeroLengthWall)
                {
                    snapWallStart = prevWall.outerEnd;
                    if (prevWall.isUnlockedExterior)
                    {
                        // An unlocked exterior wall's corner is pushed out by the difference
                        // between the outer-wall thickness setting and its own thickness.
                        snapWallStart = snapWallStart + (outerThickness - prevWall.thickness) * Utils.CounterClock90(prevWall.dir);
                    }
                    outsideWallEnd = outsidePrevWall.wallSide.end;
                }
                else // butt up to other wall
                {
                    snapWallStart = snapWall.startPt;
                    outsideWallEnd = snapOutsideWV.offsetEndPt;
                }

                MovingRoomWall nextWall = snapWall.next;
                WallVec outsideNextWall = snapOutsideWV.otherWay.nextInRoom;

                snappedToZeroLengthWall = false;
                if (!nextWall.curve.IsCurved() && !outsideNextWall.IsCurved() &&
                    Utils.AlmostParallel(nextWall.dir, outsideNextWall.dir, 0.001f) &&
                    !Utils.AlmostParallel(nextWall.dir, snapWall.dir, 0.001f) && Vector3.Dot(nextWall.dir, outsideNextWall.dir) < 0.0f &&
                    outsideNextWall.wallSide != null)
                {
                    snappedToZeroLengthWall = true;
                }

                if (snappedToZeroLengthWall)
                {
                    snapWallEnd = nextWall.outerStart;
                    if (nextWall.isUnlockedExterior)
                    {
                        snapWallEnd = snapWallEnd + (outerThickness - nextWall.thickness) * Utils.CounterClock90(nextWall.dir);
                    }
                    outsideWallStart = outsideNextWall.wallSide.start;
                }
                else // butt up to other wall
                {
                    snapWallEnd = snapWall.endPt;
                    outsideWallStart = snapOutsideWV.offsetStartPt;
                }

                snapWallStart = snapWallStart + offset;
                snapWallEnd = snapWallEnd + offset;
                Vector3 snapWallDir = snapWall.dir;

                // Gaps between matching ends are measured along snapWall's direction, and the
                // smaller one is used. With distToStart 0.1 and distToEnd -0.3, 0.1 is used; with
                // snapDist 0.25, the offset slides 0.1 along the wall.
                float distToStart = Vector3.Dot(outsideWallEnd - snapWallStart, snapWallDir);
                float distToEnd = Vector3.Dot(outsideWallStart - snapWallEnd, snapWallDir);

                if (Mathf.Abs(distToEnd) < Mathf.Abs(distToStart))
                {
                    distToStart = distToEnd;
                }

                if (Mathf.Abs(distToStart) < snapDist)
                {
                    newOffset = newOffset + distToStart * snapWallDir;
                }
            }

            offset = offset + newOffset;
            return IsIntersecting(ref offset, false, snapDist);
        }
        else
        {
            return isColliding;
        }
    }

	/// <summary>
	/// Rebuilds the preview mesh from every moving room's outlines. It does nothing if no move is
	/// in progress or the widget has no mesh.
	/// </summary>
	public static void CreateMesh()
	{
		if (movingRooms == null)
		{
			return;
		}

        Mesh mesh = Utils.GetObjectMesh(widget, false);
        if (mesh == null)
        {
            return;
        }

        List<Vector3> verts = new List<Vector3>();
        List<int>     tris  = new List<int>();

        for (int i = 0; i < movingRooms.Count; ++i)
        {
            movingRooms[i].AddToMesh(verts, tris);
        }

        mesh.Clear();
        mesh.vertices = verts.ToArray();
        mesh.triangles = tris.ToArray();
        Utils.SetObjectMesh(widget, mesh, null);
    }

    /// <summary>
    /// Adds one polygon per moving wall, made from its outer outline followed by its inner outline,
    /// at the storey elevation. In 2D mode the polygons are raised by 2.
    /// </summary>
    void AddToMesh(List<Vector3> verts, List<int> tris)
    {
        if (firstWall == null)
        {
            return;
        }

        float height = 0;

        if (storey != null)
        {
            height = storey.GetElevation();
        }

        if (CameraController.self.is2DMode)
        {
            height = height + 2f;
        }

        List<Vector3> pts = new List<Vector3>();

        MovingRoomWall wall = null;
        while ((wall = NextWall(wall)) != null)
        {
            pts.Clear();
            wall.curve.GetOutline(pts, IncludeEnds.Both, wall.outerStart, wall.outerEnd, 0, height);
            wall.curve.GetOutline(pts, IncludeEnds.Both, wall.innerStart, wall.innerEnd, 1, height);

            Utils.AddPolygon(verts, null, null, tris, pts.ToArray());
        }
    }

    /// <summary>
    /// Draws every moving wall's debug shape, but only while a move is running and a storey is set.
    /// </summary>
    public static void DebugDraw(float duration = 0)
    {
        if (movingRooms == null || storey == null)
        {
            return;
        }

        for (int r = 0; r < movingRooms.Count; ++r)
        {
            MovingRoom room = movingRooms[r];

            MovingRoomWall wall = null;
            while ((wall = room.NextWall(wall)) != null)
            {
                wall.DebugDraw(duration);
            }
        }
    }
}
