/*
 * Keeps a global list of named building regions, each holding the objects assigned to it, while
 * each object keeps its own list of regions; Add and Remove update both sides together. Before a
 * change, AddUndo stores a snapshot of the region name list in the undo system, at most once while
 * addedToUndo is set. WriteAllRegions and ReadAllRegions save and load the region names through
 * ApexFormat. WriteRegions and ReadRegions do the same for one object's membership, looking names
 * up in the global list, so names with no matching region are skipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BuildingRegion
{
    public static List<BuildingRegion> regions = new List<BuildingRegion>();
    /// <summary>
    /// Once AddUndo sets this, later calls take no new snapshot; nothing in this class clears it.
    /// </summary>
    public static bool addedToUndo = false;

    public static string[] regionNames
    {
        get
        {
            // Names come out in list order, so index i here matches what FindIndex returns for
            // that name.
            int listLength = regions.Count;
            string[] names = new string[listLength];
            for (int i = 0; i < listLength; i++)
                names[i] = regions[i].name;
            return names;
        }
    }
    public string name;
    public List<BaseObject> objects = new List<BaseObject>();

    private bool toBeDeleted = false;

    /// <summary>
    /// Every new region adds itself to the global list; FindOrCreate looks the name up first, so it
    /// never creates a duplicate name.
    /// </summary>
    private BuildingRegion(string _name) {
        this.name = _name;
        BuildingRegion.regions.Add(this);
    }

    public static BuildingRegion FindOrCreate(string _name, bool addUndo=true) {
        // The snapshot is taken before any change, even when the region already exists, so undo
        // restores the earlier name list.
        if (addUndo || UndoAction.isOpen) AddUndo();
        
        var region = Find(_name);
        if (region == null) region = new BuildingRegion(_name);
        return region;
    }

    public static void Delete(BuildingRegion region, bool addUndo=true) {
        if (region == null) return;
        
        // The loop works from the last entry. If Remove takes the object out, the count drops (3
        // to 2) and the loop moves on. If the entry is null or Remove leaves it in place, RemoveAt
        // drops it, so the loop always ends.
        while (region.objects.Count > 0) {
            int i = region.objects.Count-1;
            if (region.objects[i] != null) 
                region.Remove(region.objects[i], addUndo);
            if (region.objects.Count == i+1) 
                region.objects.RemoveAt(i);
        }

        // Each object's undo was already recorded by Remove, so only the name list is stored here.
        if (addUndo || UndoAction.isOpen) AddUndo();
        BuildingRegion.regions.Remove(region);
    }

    public static void DeleteAll() {
        // Runs backwards because Delete removes the entry from regions.
        for (int i = regions.Count-1; i >= 0; i--)
            Delete(regions[i], false);
    }

    public static byte[] CreateData() {
        var data = new ApexFormat(Vector3.zero, ApexDebugLevel.None);
        if (!data.StartSave(null, false)) return null;
        WriteAllRegions(data, ApexFormat.isCreating);
        return data.Close();
    }

    public static void AddUndo() {
        if (addedToUndo) return;
        addedToUndo = true;
        
        byte[] regionList = CreateData();
        UndoAction.Add(UndoType.RegionList, regionList);
    }

    public static BuildingRegion Find(string _name) {
        for (int i = 0; i < regions.Count; i++)
            if (regions[i].name == _name) return regions[i];
        return null;
    }

    public static int FindIndex(string _name) {
        for (int i = 0; i < regions.Count; i++)
            if (regions[i].name == _name) return i;
        return -1;
    }

    public bool Contains(BaseObject baseObj) {
        // Membership is stored on the wall, so a wall side counts as its wall.
        if (baseObj is WallSide side) baseObj = side.wall;
        if (baseObj == null) return false;
        var otherRegions = baseObj.GetRegions();
        // Objects without a region list can never belong to a region.
        if (otherRegions == null) return false;
        return otherRegions.Contains(this);
    }

    public bool Contains(GameObject obj) {
        obj = CameraController.GetMainObject(obj);
        if (obj == null) return false;
        return Contains(obj.GetComponent<BaseObject>());
    }

    public void Add(BaseObject baseObj, bool addUndo=true) {
        if (baseObj is WallSide side) baseObj = side.wall;
        if (baseObj == null) return;
        if (Contains(baseObj)) return;
        var otherRegions = baseObj.GetRegions();
        if (otherRegions == null) return;

        // The object's region list is recorded once, unless its AddedToUndo bit shows it is
        // already in the undo step.
        if (addUndo || UndoAction.isOpen)
            if (!baseObj.HasBit(BaseFlags.AddedToUndo))
                UndoAction.Add(UndoType.ObjectRegions, baseObj.gameObject, (short) 0, true);

        otherRegions.Add(this);
        objects.Add(baseObj);
        
        // Adding a room also adds each wall that ForEachWallVec returns for it.
        if (baseObj is ArchRoom archRoom) {
            WallVec wallVec = null;
            while ((wallVec = archRoom.ForEachWallVec(wallVec, true)) != null)
                Add(wallVec.wall, true);
        }
    }

    public void Add(GameObject obj, bool addUndo=true) {
        obj = CameraController.GetMainObject(obj);
        if (obj != null) Add(obj.GetComponent<BaseObject>(), addUndo);
    }

    public void Remove(BaseObject baseObj, bool addUndo=true) {
        if (baseObj is WallSide side) baseObj = side.wall;
        if (baseObj == null || !Contains(baseObj)) return;

        if (addUndo || UndoAction.isOpen)
            if (!baseObj.HasBit(BaseFlags.AddedToUndo))
                UndoAction.Add(UndoType.ObjectRegions, baseObj.gameObject, (short) 0, true);

        baseObj.GetRegions().Remove(this);
        objects.Remove(baseObj);
        
        if (baseObj is ArchRoom archRoom) {
            WallVec wallVec = null;
            // A wall is dropped with its room only when the room on its other side is not in this
            // region, so walls shared with member rooms stay.
            while ((wallVec = archRoom.ForEachWallVec(wallVec, true)) != null)
                if (!Contains(wallVec.otherWay.apparentRoom))
                    Remove(wallVec.wall, false);
        }
    }

    public void Remove(GameObject obj, bool addUndo=true) {
        obj = CameraController.GetMainObject(obj);
        if (obj != null) Remove(obj.GetComponent<BaseObject>(), addUndo);
    }

    public void SelectObjects() {
        CameraController cc = CameraController.self;
        cc.Select(null);
        for (int i = 0; i < objects.Count; i++) {
            Wall wall = objects[i] as Wall;
            if (wall != null) {
                var cameraPos = cc.GetCameraTransform().position;
                // Selects the side of the wall that faces the camera.
                WallSide side = wall.GetSide(cameraPos, wall.wallVecs[0].arcMidPt);
                if (side != null) cc.Select(side.gameObject);
            } else {
                cc.Select(objects[i].gameObject);
            }
            if (objects.Count > 1) cc.multiSelectMode = true;
        }
    }

    public static void WriteAllRegions(ApexFormat io, short ioFlags=ApexFormat.isCreating) {
        io.WriteToken(Token.BuildingRegions, ioFlags);
        // The layout is token, count, then one string per name, in list order. ReadAllRegions
        // reads the count and names back.
        io.WriteInt(regions.Count);
        for (int i = 0; i < regions.Count; i++)
            io.WriteString(regions[i].name);
    }

    public static void ReadAllRegions(ApexFormat io) {
        // Marks every region first, then clears the mark on each name read. Regions left marked
        // are deleted, and regions that survive keep their objects.
        for (int i = 0; i < regions.Count; i++)
            regions[i].toBeDeleted = true;
        int length = io.ReadInt("Region count");
        for (int i = 0; i < length; i++) {
            var region = FindOrCreate(io.ReadString("Region name"), false);
            if (region != null) region.toBeDeleted = false;
        }
        for (int i = regions.Count-1; i >= 0; i--)
            if (regions[i].toBeDeleted) Delete(regions[i], false);
        
        APEX.RegionController.UpdateAvailableRegionOption();
    }

    public static void WriteRegions(ApexFormat io, BaseObject baseObj) {
        var regions = baseObj.GetRegions();
        if (regions == null) {
            io.WriteInt(0);
            return;
        }
        io.WriteInt(regions.Count);
        for (int i = 0; i < regions.Count; i++)
            io.WriteString(regions[i].name);
    }
    
    public static void ReadRegions(ApexFormat io, BaseObject baseObj) {
        int count = io.ReadInt("Region count");
        if (baseObj.GetRegions() == null) return;
        // Existing membership is cleared, then each stored name is added back with Add.
        baseObj.ClearRegions();
        for (int i = 0; i < count; i++)
            Find(io.ReadString("Region reference"))?.Add(baseObj, false);
    }

    public void LogRegion() {
        // Shows the region's list index, its name and its object count, then one line per object.
        Utils.Log("Region " + regions.IndexOf(this) + " '" + name + "': " + objects.Count + " objects");
        for (int i = 0; i < objects.Count; i++)
            Utils.Log("  " + i + ": " + objects[i].desc);
    }

    public static void LogAll() {
        Utils.Log("");
        for (int i = 0; i < regions.Count; i++)
            regions[i].LogRegion();
    }
}
