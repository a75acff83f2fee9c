/*
 * Collects what belongs to one room: its perimeter walls, the wall sides and opening sides on each
 * side of those walls, and the objects placed in it. FindPerimeterSides walks the room's perimeter
 * wall vectors. It takes each vector's Main side as the inside face and the Main side of the
 * reversed vector as the outside face, then derives opening sides for every opening on those
 * walls. FindRoomObjects walks the storey's linked object list, keeps the objects whose room is
 * the target, and splits them into stairs and columns. Results pass through static hash sets that
 * every instance shares, which removes duplicates before the arrays are built.
 */
using APEX.WaveFunctionCollapse;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pairs a face seen from inside a room with the matching face seen from outside, along with the
/// wall they share; only code in this assembly can set the values.
/// </summary>
public struct RoomSide<T>
{
    public T inside { get; internal set;}
    public T outside { get; internal set; }
    public Wall wall { get; internal set; }

    /// <summary>
    /// Chaining to this() is the language's way to let a struct constructor assign auto-properties
    /// before every backing field is definitely assigned.
    /// </summary>
    public RoomSide(T inside, T outside, Wall wall) : this()
    {
        this.inside = inside;
        this.outside = outside;
        this.wall = wall;
    }
}

public sealed class FindPerimeterSides : FindSides<WallSide>
{
    ArchRoom target;
    /// <summary>
    /// Static, so every FindPerimeterSides shares it; the set stops a wall from being listed twice
    /// when several perimeter vectors lie on it.
    /// </summary>
    static HashSet<Wall> tempWalls = new HashSet<Wall>();

    public FindPerimeterSides(ArchRoom room)
    {
        this.target = room;
    }

    public Wall[] SearchWalls()
    {
        foreach (var side in target.GetPerimeterWallVec())
        {
            tempWalls.Add(side.wall);
        }

        return tempWalls.ToCleanArray();
    }

    /// <summary>
    /// Builds one RoomSide for each non-null Main side on the perimeter; the array length matches
    /// FindInternalSides, not the raw perimeter count.
    /// </summary>
    public RoomSide<WallSide>[] Search()
    {
        var sides = FindInternalSides().ToArray();
        int count = sides.Length;
        var roomSides = new RoomSide<WallSide>[count];

        for (int i = 0; i < count; i++)
        {
            var side = sides[i];
            // otherWay is the same wall traversed in the opposite direction, so its Main side is
            // the face on the far side of the wall.
            var outsideSide = side.GetWallVec().otherWay.GetWallSide(WallVec.WallSideType.Main);
            roomSides[i] = new RoomSide<WallSide>(side, outsideSide, side.wall);
        }

        return roomSides;
    }

    /// <summary>
    /// For each wall side pair, every opening on that wall is resolved twice, once against the
    /// inside side and once against the outside side, so the two opening faces line up with the
    /// wall faces.
    /// </summary>
    public void Search(out RoomSide<WallSide>[] wallSides, out RoomSide<OpeningSide>[] openingSides )
    {
        wallSides = Search();
        List<RoomSide<OpeningSide>> openings = new List<RoomSide<OpeningSide>>();

        foreach (var infoSide in wallSides)
        {
            Wall wall = infoSide.wall;

            foreach (var opening in wall.openings)
            {
                var openingSide = new RoomSide<OpeningSide>(opening.GetOpeningSide(infoSide.inside), opening.GetOpeningSide(infoSide.outside), wall);
                openings.Add(openingSide);
            }
        }

        openingSides = openings.ToArray();
    }

    /// <summary>
    /// Perimeter vectors without a Main side are skipped, so the result can be shorter than the
    /// perimeter.
    /// </summary>
    private List<WallSide> FindInternalSides()
    {
        var perim = target.GetPerimeterWallVec();
        var insideSides = new List<WallSide>();

        foreach (var wallWay in perim)
        {
            if (wallWay.GetWallSide(WallVec.WallSideType.Main) != null)
                insideSides.Add(wallWay.GetWallSide(WallVec.WallSideType.Main));
        }

        return insideSides;
    }
}

public sealed class FindRoomObjects : FindObjects
{
    /// <summary>
    /// The three static sets are shared by all instances and remove duplicate stairs, columns and
    /// objects.
    /// </summary>
    static HashSet<Stairs> stairsSet = new HashSet<Stairs>();
    static HashSet<Column> columnSet = new HashSet<Column>();
    static HashSet<ObjectInfo> tmp = new HashSet<ObjectInfo>();

    private ArchRoom targetRoom;

    public FindRoomObjects(ArchRoom room) {

        this.targetRoom = room;
    }

    /// <summary>
    /// Runs a single Search, then makes two passes over its result, one collecting stairs and one
    /// collecting columns.
    /// </summary>
    public static void GetStairsAndColumns(ArchRoom room, out Stairs[] allStairs, out Column[] allColumns)
    {
        var objects = new FindRoomObjects(room).Search();

        Stairs s;
        Column c;

        foreach (var info in objects)
        {
            // The assignment is itself the condition, so an object is added only when its result
            // tests true.
            if (s = info.GetStairs())
            {
                stairsSet.Add(s);
            }
        }

        allStairs = stairsSet.ToCleanArray();

        foreach (var info in objects)
        {
            if (c = info.GetColumn())
            {
                columnSet.Add(c);
            }
        }

        allColumns = columnSet.ToCleanArray();
    }

    /// <summary>
    /// Follows firstObject through nextInStorey until null, adding objects whose room is the
    /// target; objects without a room are passed over. With no storey, the shared set is returned
    /// without walking anything.
    /// </summary>
    public ObjectInfo[] Search()
    {
        Storey storey = targetRoom.storey;

        if (storey == null)
            return tmp.ToCleanArray();
        
        var obj = storey.firstObject;

        while (obj != null)
        {
            ArchRoom room = obj.GetRoom();
            if(room != null)
            {
                if (room == targetRoom)
                    tmp.Add(obj);
            }

            obj = obj.nextInStorey;
        }

        return tmp.ToCleanArray();
    }
}
