/*
 * Saves a whole building scene, or single objects for undo and paste, as a stream of tagged tokens
 * through the ApexStreamer base, and reads such streams back into the live scene. Write emits a
 * fixed order: scene header, auto-save header, optional user-preference JSON, default wall
 * thicknesses, addresses, area groups, building regions, storeys from lowest upward, then a scene
 * tail of mode, current storey, display options, image references and notes. Read loops over
 * tokens, adjusts their creation flags by ReadType, and hands each to ProcessOneToken, which
 * dispatches to per-type Read methods. Group tokens push a context (storey, room, wall, wall side
 * index or object) onto groupStack and expose it in public fields until the matching EndGroup pops
 * it, so pushes and pops must stay balanced. Version checks gate each optional field so older
 * files still load.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections.Generic;
using Scribe.Notes;
using Walkthrough2D.AreaModule;

//-----------------------------------------------------------------------------

/** Reads and writes a scene to/from a file. \ingroup schematic */
public class ApexFormat : ApexStreamer {

    /// <summary>
    /// The byte value of this enum is written into the scene tail, so the numbers are part of the
    /// file format; changing them makes existing files restore a different mode.
    /// </summary>
    private enum Mode {
        Walk                = 0,
        Aerial              = 1,
        Sketch              = 2,
        Preview2D           = 3,
        Preview3D           = 4,
        AreaCalculate       = 5,
    }

    /******************************** FLAGS **********************************/

    private const int currentVersion = 47;

    /// <summary>
    /// Token flags share one short; these bits sit above the token's own flag bits, and isGroup
    /// marks a token that opens a context group rather than carrying object data.
    /// </summary>
    public const short isGroup          = 1 << 12;
    /// <summary>
    /// With isCreating the reader builds a new object and never looks up an existing one by id.
    /// </summary>
    public const short isCreating       = 1 << 11;
    /// <summary>
    /// With isDeleting, ReadObjectHeader removes the object found by id and returns null.
    /// </summary>
    public const short isDeleting       = 1 << 10;
    /// <summary>
    /// saveChildren is stripped by WriteToken before anything reaches the stream, so it only steers
    /// writing, for example by turning on writeDefaultFlags in WriteObject.
    /// </summary>
    public const short saveChildren     = 1 << 9;
    /// <summary>
    /// Undo swaps create and delete by XOR with this mask: isCreating alone (0x0800) XOR 0x0C00
    /// gives isDeleting alone (0x0400).
    /// </summary>
    public const short creationMask     = isCreating | isDeleting;
    /// <summary>
    /// Handed to the base as flagMask in the constructor; its value is 0x1E00.
    /// </summary>
    public const short apexFormatFlagMask 
        = isGroup | isCreating | isDeleting | saveChildren;

    /******************************* CONTEXT *********************************/

    // context stored in the format. Walkthrough.cs is the analogous client

    public Storey       storey;
    /// <summary>
    /// room, wall and objInfo, like storey, are set by PushGroup from the innermost matching group
    /// and cleared by PopGroup.
    /// </summary>
    public ArchRoom     room;
    public Wall         wall;
    public ObjectInfo   objInfo;

    /// <summary>
    /// Consumed by Storey.RearrangeStoreys in the 2D branch of the scene tail and again at the end
    /// of Read, and set back to null after each use.
    /// </summary>
    public List<Storey> storeyOrder;
    /// <summary>
    /// When true and the stored name is not null, the scene header's stored file name becomes
    /// sceneFileName; otherwise the stream's url is used.
    /// </summary>
    public bool         loadFileNameFromFile = false;
    /// <summary>
    /// Set when an Object token is excluded, so the group that follows it is skipped whole; any
    /// other token clears it again.
    /// </summary>
    public bool         skipNextGroup;
    /// <summary>
    /// Set at the start of Read and decides how token flags are adjusted before dispatch.
    /// </summary>
    [System.NonSerialized]
    public ReadType     readType;

    /// <summary>
    /// Bit values checked in ProcessOneToken: 1 skips doors, 2 windows, 4 objects (and the group
    /// after them), 8 dampness.
    /// </summary>
    public int exclusionFlags;
    public List<Wall> newWalls;
    public bool saveAndLoadInteriorFlags;
    public bool addUndoForObjectsWhenReading;
    /// <summary>
    /// Holds the first non-null object read with isCreating; it is only set while null and Read
    /// never resets it, so reuse across reads keeps the earlier object.
    /// </summary>
    public GameObject firstCreatedObject;

    /// <summary>
    /// Stack of open groups, innermost last; PopGroup scans it downward to restore the enclosing
    /// object context.
    /// </summary>
    private List<GroupInfo> groupStack;
    /// <summary>
    /// Wall side index taken from a CurrentWallSideIndex group; it is -1 outside such a group.
    /// </summary>
    public int currentIndex = -1;

    public static bool allowLoadingConnectivity = true;

    /********************************* INIT ***********************************/

    // constructor
    public ApexFormat(Vector3 offset = default(Vector3), ApexDebugLevel _debug = ApexDebugLevel.None)
                    : base(offset, _debug) {

        // The base uses this mask to split flag bits from the token value, and the two callbacks
        // to name tokens and flags in its log output.
        flagMask        = apexFormatFlagMask;
        tokenNameCB     = ApexFormat.TokenName;
        flagNamesCB     = ApexFormat.FlagNames;
        groupStack      = new List<GroupInfo>();
    }

    /// <summary>
    /// Holds the camera controller's current storey while a CurrentStorey group is open, so
    /// PopGroup can put it back; it is a single slot, not a stack.
    /// </summary>
    [NonSerialized] private Storey prevCurrentStorey;
    
    public bool StartSave(string path = null, bool storeVersion = false) {
        // Without storeVersion the base receives -1 instead of currentVersion.
        return base.StartSave(path, storeVersion ? currentVersion : -1);
    }

    // return name of token
    public static string TokenName(short token) {
        // Values not defined in Token come out as their number, as enum ToString does in C#.
        return ((Token)token).ToString();
    }

    // return name of flag(s)
    public static string FlagNames(short flags) {
        // isGroup|isCreating gives "|Group|Creating" and then "Group|Creating"; a value with none
        // of the three bits, such as saveChildren alone, comes out as "0x200".
        string s = "";
        if (Utils.HasBit(flags, isGroup    )) s += "|Group";
        if (Utils.HasBit(flags, isCreating )) s += "|Creating";
        if (Utils.HasBit(flags, isDeleting )) s += "|Deleting";
        if (s == "") return "0x" + flags.ToString("x");
        return s.Substring(1);  // chop leading |
    }

    /****************************** WRITE TOKENS ******************************/

    /** Writes token, ensuring the saveChildren isn't included in any token written. */
    public void WriteToken(Token token, short flags = 0) {
        // isCreating|saveChildren (0x0A00) is written as 0x0800.
        flags = (short)Utils.ClearBits(flags, saveChildren);
        base.WriteToken((short)token, flags);
    }

    // write object header: id, flags, name
    public void WriteObjectHeader(Token token, short flags, GameObject obj) {
        // Layout is token with flags, then name, then id; ReadObjectHeader expects name then id
        // once the caller has read the token.
        WriteToken(token, flags);   // id, flags
        WriteString(obj.name);
        WriteObjectId(obj.gameObject);
    }

    /// <summary>
    /// Returns null when isCreating is set, so the caller creates the object; otherwise finds it by
    /// id, removes it and returns null when isDeleting is set, or renames it to the stored name.
    /// </summary>
    public GameObject ReadObjectHeader(short flags, out string name, out int id) {
        name = ReadString("name");
        id = ReadObjectId();
        GameObject obj = null;
        if (!Utils.HasBit(flags, isCreating)) {
            obj = Multiplayer.Find(id);
            if (Utils.HasBit(flags, isDeleting)) {
                CameraController.self.RemoveObject(obj);
                obj = null;
            } else if (obj != null)
                obj.name = name;
        }
        return obj;
    }

    /******************************** GROUPS **********************************/

    // start or end groups
    public void PushGroup(Token token, GameObject obj, int index = -1) {
        // Records the group and sets the matching context field; a CurrentStorey group also makes
        // its storey the camera controller's current storey, remembering the previous one.
        GroupInfo groupInfo       = new GroupInfo();
        groupInfo.token = token;
        groupInfo.obj   = obj;
        groupInfo.index = index;
        groupStack.Add(groupInfo);
        if (token == Token.CurrentStorey) {
            storey = obj == null ? null : obj.GetComponent<Storey>();
            prevCurrentStorey = CameraController.self.currentStorey;
            CameraController.self.currentStorey = storey;
        } else if (token == Token.CurrentRoom) {
            room = obj == null ? null : obj.GetComponent<ArchRoom>();
        } else if (token == Token.CurrentWall) {
            // GetSelectedWall maps a wall side to its wall, matching WriteGroupStart, which writes
            // the wall rather than the side.
            wall = obj == null ? null : CameraController.self.GetSelectedWall(obj);
        } else if (token == Token.CurrentWallSideIndex) {
            currentIndex = index;
        } else if (token == Token.CurrentObject) {
            objInfo = obj == null ? null : obj.GetComponent<ObjectInfo>();
        }
    }

    /// <summary>
    /// Removes the innermost group and clears its context; calling it on an empty stack throws
    /// ArgumentOutOfRangeException from the list indexer.
    /// </summary>
    public GroupInfo PopGroup() {
        int lastIndex = groupStack.Count;
        GroupInfo group = groupStack[--lastIndex];
        groupStack.RemoveAt(lastIndex);
        Token token = group.token;
        if (token == Token.CurrentStorey) {
            storey = null;
            CameraController.self.currentStorey = prevCurrentStorey;
            prevCurrentStorey = null;
        } else if (token == Token.CurrentRoom) {
            room = null;
        } else if (token == Token.CurrentWall) {
            wall = null;
        } else if (token == Token.CurrentWallSideIndex) {
            currentIndex = -1;
        } else if (token == Token.CurrentObject) {
            objInfo = null;
            // For a stack of Storey, Object A, Object B, popping B leaves lastIndex at 2 and the
            // scan starts at index 1, finding A, so objInfo becomes A's ObjectInfo again.
            for (int j = lastIndex - 1; j >= 0; --j) {
                if (groupStack[j].token == Token.CurrentObject) {
                    GameObject parent = groupStack[j].obj;
                    // If the nearest enclosing object group has no object, objInfo stays null and
                    // the scan does not look further out.
                    if (parent == null)
                        break;
                    objInfo = parent.GetComponent<ObjectInfo>();
                    break;
                }
            }
        }
        return group;
    }

    // write object as start of a group
    public void WriteGroupStart(Token token, GameObject obj, int index = -1) {
        // The payload here must mirror ReadGroupStart: an int for a wall side index, an object
        // reference for every other group token.
        WriteToken(token, isGroup);
        if( token == Token.CurrentWallSideIndex )
        {
            WriteInt( index );
        }
        else
        {
            //Handle the cases where we are writing reference for wall
            //For walls, we should write only the wall that has the center line
            //the wallSides are not created through our system on loading, but through other client systems, so the id won't match
            if( token == Token.CurrentWall && obj != null )
            {
                Wall wall = CameraController.self.GetSelectedWall( obj );
                if( wall != null )
                    obj = wall.gameObject;
            }

            WriteObjectRef( obj );
        }
        // The pushed object is the possibly replaced wall, so the writer's context matches what a
        // reader will rebuild.
        PushGroup(token, obj, index);
        // Full debug output brackets and indents each group; the matching end methods remove one
        // indentStep.
        if (debug == ApexDebugLevel.Full) {
            Log("{");
            indent += indentStep;
        }
    }

    // group starts from readgroupstart
    public void ReadGroupStart(Token token, string context = null, List<string> errors = null) {
        // Reads the same payload WriteGroupStart wrote, then pushes the group so later tokens see
        // its context.
        GameObject obj = null;
        int index = -1;
        if( token == Token.CurrentWallSideIndex )
        {
            index = ReadInt();
        }
        else
        {
            ReadObjectRef(out obj, context, errors);
        }
        PushGroup(token, obj, index);
        if (debug == ApexDebugLevel.Full) {
            Log("{");
            indent += indentStep;
        }
    }

    // write token as end of a group
    public void WriteGroupEnd(Token token) {
        // Pops the innermost group and writes a plain EndGroup token, which the reader pops again
        // in ProcessOneToken.
        PopGroup();
        WriteToken(Token.EndGroup);
        if (debug == ApexDebugLevel.Full) {
            // Assumes a matching group start added indentStep; Substring throws if the indent is
            // shorter.
            indent = indent.Substring(0, indent.Length - indentStep.Length);
            Log("}");
        }
    }

    // read token as end of a group
    public void ReadGroupEnd() {
        // Called for each EndGroup token read, undoing the push done by ReadGroupStart.
        PopGroup();
        if (debug == ApexDebugLevel.Full) {
            indent = indent.Substring(0, indent.Length - indentStep.Length);
            Log("}");
        }
    }

    // skip over all tokens until end of the group
    public void SkipGroup() {
        // nested counts inner group starts; for the sequence group start, EndGroup, EndGroup the
        // first EndGroup brings nested from 1 to 0 and the second, seeing 0, stops after consuming
        // the group's own end.
        int nested = 0;
        // The loop also stops when SkipUntilToken returns false, leaving the group unclosed; no
        // group was pushed, so no pop is owed.
        while (SkipUntilToken()) {
            Token token = (Token)ReadToken(out short flags);
            if (Utils.HasBit(flags, isGroup)) {
                nested++;
            } else if (token == Token.EndGroup) {
                if (nested-- <= 0)
                    break;
            }
        }
    }

    /****************************** CONVENIENCE ******************************/

    public void WriteSkirting(Skirting skirting) {
        // Layout is enabled flag, profile path, then scale only when the path is not empty; a null
        // skirting writes false and a null path.
        WriteBool(skirting?._isEnabled ?? false);
        string path = null;
        if (skirting != null) {
            path = skirting.profileAssetPath;
        }
        WriteString(path);
        if (!string.IsNullOrEmpty(path)) {
            WriteFloat(skirting.scale);
        }
    }

    public void ReadSkirting(Skirting skirting) {
        // Files before version 18 carry no enabled flag, so skirting is read as enabled; scale
        // defaults to 1 when no path was stored.
        bool isEnabled = true;
        if (version >= 18)
            isEnabled = ReadBool("isEnabled");
        string path = ReadString();
        float scale = 1;
        if (!string.IsNullOrEmpty(path)) {
            scale = ReadFloat();
        }
        // The fields are consumed even for a null skirting, keeping the stream aligned.
        if (skirting != null) {
            skirting.SetProfile(path, scale);
            skirting.EnableSkirting(isEnabled, false);  // reading a file, an undo step or a paste records no undo action
        }
    }

    /// <summary>
    /// matRef must not be null; it is dereferenced for id and color.
    /// </summary>
    public void Write(MaterialReference matRef) {
        WriteString(matRef.id);
        WriteColor(matRef.color);
    }

    /// <summary>
    /// Always consumes id and color, applying them only when matRef is not null, so skipped entries
    /// keep the stream aligned.
    /// </summary>
    public void Read(MaterialReference matRef) {
        string id = ReadString();
        Color color = ReadColor();
        if (matRef != null)
            matRef.Set(id, color);
    }

    public void Write(ref MaterialReference[] materialRefs) {
        int count = materialRefs.Length;
        // A count prefix lets the reader consume every entry even when its own array differs in
        // length.
        WriteInt(count);
        for (int i = 0; i < count; ++i) {
            Write(materialRefs[i]);
        }
    }

    public void Read(ref MaterialReference[] materialRefs, bool skip = false) {
        // The file's count decides how much is read: with 3 entries stored and an array of 2, the
        // third is read into a null reference and dropped; with skip every entry is dropped.
        int count = ReadInt();
        for (int i = 0; i < count; ++i) {
            MaterialReference matRef = null;
            if (i < materialRefs.Length && ! skip)
                matRef = materialRefs[i];
            Read(matRef);
        }       
    }

    /*************************** FIND FIRST DEFINED **************************/

    // In undo operations, find the first created and defined object
    public GameObject FindFirstDefinedObject(bool isUndoing, out short token,
                            out short flags, out int tokenPos) {
        // Logging is silenced while scanning and the saved level is put back on every return path.
        ApexDebugLevel r = debug;       // reject log messages
        debug = ApexDebugLevel.None;
        // Scans forward to the first token holding an object id; if none is found the outputs are
        // whatever SkipUntil set and the result is null.
        if (! SkipUntil(DataType.ObjectId, out token, out flags, out tokenPos)) {
            debug = r;
            return null;
        }
            
        // undo logs flip isCreating & isDeleting, but not yet rewritten shadows
        if (isUndoing) {
            // Matches Read's undo handling: isCreating (0x0800) becomes isDeleting (0x0400) and
            // the reverse.
            if (Utils.HasAnyBit(flags, creationMask))
                flags = (short)(flags ^ creationMask);
        }
        
        // not defined if just creating
        if (Utils.HasBit(flags, isCreating)) {
            debug = r;
            return null;
        }

        int objId = ReadObjectId();
        debug = r;
        // A negative id means no object was stored, so there is nothing to look up.
        if (objId < 0)
            return null;
        return Multiplayer.Find(objId);
    }

    public static GameObject FindFirstDefinedObject(bool isUndoing, ref byte[] data,
                            out short token, out short flags, out int tokenPos) {
        // Defaults returned when the data cannot be loaded: token -1, flags 0, position -1.
        token = -1;
        flags = 0;
        tokenPos = -1;
        // A fresh reader with a zero offset and no logging, so scanning does not touch any other
        // reader's position or group stack.
        ApexFormat afReader = new ApexFormat(new Vector3(), ApexDebugLevel.None);
        ApexDebugLevel r = afReader.debug;  // reject errors
        afReader.debug = ApexDebugLevel.None;
        bool success = afReader.StartLoad(ref data);
        GameObject obj = null;
        if (success)
            obj = afReader.FindFirstDefinedObject(isUndoing, out token, out flags,
                                out tokenPos);
        afReader.debug = r;
        return obj;
    }

    /******************************* WRITE DATA *******************************/

    // return Group token associated with obj
    public static Token GetGroupToken(GameObject obj, out int groupIndex) {
        // Chooses the group by tag: Swapped, Wall, WallSide and Floor tags map to object, wall
        // (wall side also yields its index within the wall) and room groups, then any object with
        // a Storey component to a storey group; anything else is Undefined.
        groupIndex = -1;
        string groupTag = obj.tag;
        if (groupTag == "Swapped") {
            return Token.CurrentObject;
        } else if (groupTag == "Wall") {
            return Token.CurrentWall;
        } else if (groupTag == "WallSide") {
            WallSide wallSide = obj.GetComponent<WallSide>();
            groupIndex = wallSide.GetIndexWithinWall();
            return Token.CurrentWall;
        } else if (groupTag == "Floor") {
            return Token.CurrentRoom;
        } else if (obj.GetComponent<Storey>() != null) {
            return Token.CurrentStorey;
        }
        return Token.Undefined;
    }

    // Tag with WallSide if creating, but save as a Wall
    public static BaseObject GetBaseObjectToSave(GameObject obj) {
        // Redirects parts to the object that saves them: a wall side to its wall, a ceiling to its
        // parent room, a skirting to its owner; the result is null if obj has no BaseObject.
        BaseObject baseObj = obj.GetComponent<BaseObject>();
        if (baseObj is WallSide) {
            // wallsides are saved with its parent wall
            baseObj = CameraController.self.GetSelectedWall(obj);
        } else if (baseObj is Ceiling) {
            // Ceilings are saved with its parent room
            baseObj = obj.transform.parent.GetComponent<ArchRoom>();
        } else if (baseObj is SkirtingObj) {
            // Skirting are saved with its parent
            baseObj = ((SkirtingObj)baseObj).skirting.GetOwner();
        }
        return baseObj;
    }

    // Write object to file. Used to save an object being created. If its parent
    // group had already been saved, set includeParent to false
    public bool WriteObject(GameObject obj, short flags = isCreating, bool includeParent = false) {
        // A null object writes nothing and reports false.
        if (obj == null)
            return false;
        Token groupToken = Token.Undefined;
        int i = -1;  // hold on to the wall side index within wall
        if (includeParent) {
            // Wall sides deposit details into their parent walls. Temporarily
            // change parent to be the main wall.
            GameObject parent = obj.transform.parent.gameObject;
            // i stays -1 unless the parent is a wall side, in which case it holds that side's
            // index within the wall.
            groupToken = GetGroupToken(parent, out i); // used as flag to write as wall(!)
            if (groupToken != Token.Undefined) {
                // For a wall side parent, WriteGroupStart writes and pushes the wall, and the
                // nested index group below records which side.
                WriteGroupStart(groupToken, parent);
            }
            if (i >= 0)     // save wall side index if wallside
                WriteGroupStart(Token.CurrentWallSideIndex, null, i);
        }

        // True for the default isCreating flags; plain updates with none of the three bits pass
        // false to the writers that take it.
        bool writeDefaultFlags = Utils.HasAnyBit(flags, creationMask | saveChildren);
        BaseObject baseObj = GetBaseObjectToSave(obj);
        Door door                   = baseObj as Door;
        Window window               = baseObj as Window;
        EmptyOpening emptyOpening   = baseObj as EmptyOpening;
        ObjectInfo objInfo          = baseObj as ObjectInfo;
        Wall wall                   = baseObj as Wall;
        ArchRoom archRoom           = baseObj as ArchRoom;
        Storey storey               = baseObj as Storey;
        HoleObject hole             = baseObj as HoleObject;
        DampnessObject dampness     = baseObj as DampnessObject;
        // The first matching type writes itself; an object of none of these types writes nothing
        // and returns false.
        if (door != null) { door.Write(this, flags);
        } else if (window != null) { window.Write(this, flags);
        } else if (emptyOpening != null) { emptyOpening.Write(this, flags);
        } else if (objInfo != null) { objInfo.Write(this, flags, writeDefaultFlags);
        } else if (wall != null) { wall.Write(this, flags, writeDefaultFlags,true);
        } else if (archRoom != null) { archRoom.Write(this, flags, writeDefaultFlags);
        } else if (hole != null) { hole.Write(this, flags);
        } else if (storey != null) { storey.Write(this, flags, writeDefaultFlags);
        } else if (dampness != null) { dampness.Write(this, flags);
        } else return false;
            
        // Groups are closed in reverse order of opening so the reader's stack unwinds the same
        // way.
        if (includeParent) {
            if (i >= 0)
                WriteGroupEnd(Token.CurrentWallSideIndex);
            if (groupToken != Token.Undefined)
                WriteGroupEnd(groupToken);
        }
        return true;
    }

    /// <summary>
    /// Saves the full scene; on an exception the error is logged and false returned, with whatever
    /// was written so far left in the stream.
    /// </summary>
    public bool Write() {
        try {

            CameraController controller = CameraController.self;

            // Comes first because reading this token deletes the current building before anything
            // else is loaded.
            WriteToken(Token.SceneHeader, 0);

            WriteString(AppVersion.asString);
            WriteString(controller.sceneFileName);

            // Camera position and rotation, restored from the scene header on load.
            WritePosRot(controller.transform);

            WriteToken(Token.AutoSaveHeader, 0);

            WriteBool(controller.isAutoSave);
            WriteString(controller.originalSceneFileName);

            string jsonText = MainSystem.userPrefs.jsonText;
            string fileName = MainSystem.userPrefs.fileName;
            // Only written when preferences JSON exists; the reader takes the file name after it
            // only for version 46 and later.
            if (!string.IsNullOrEmpty(jsonText)) {
                WriteToken(Token.JSONFile, 0);
                WriteString(jsonText);
                WriteString(fileName);
            }

            // write old settings values (needed for Sketch)
            WriteToken(Token.DefaultWallThicknesses, 0);
            // The reader replaces non-positive thicknesses with 0.2 outer and 0.1 inner.
            SettingsController settings = controller.settings;
            WriteFloat(settings.outerWallThickness.FloatValue);
            WriteFloat(settings.innerWallThickness.FloatValue);

            // always write all addresses as if new, being read to a new scene (blank)
            MainSystem.addressProperty.Write(this);
            
            // Written before building regions and storeys, so area groups are in place when the
            // storeys load.
            MainSystem.areaGroups.Write(this);
            
            // all the building regions before floors because the ids are needed when the floors are set up
            BuildingRegion.WriteAllRegions(this, isCreating);
            
            // Artifacts must be written after all their referenced game objects.
            // So Storeys have to be written IN ORDER.
            // also set isCreating flag so that all artefacts are enabled on objinfowrite
            for (Storey storey = Storey.lowest; storey != null; storey = storey.nextAbove) {
                // Walks the storey chain from Storey.lowest through nextAbove, writing each as
                // newly created.
                storey.Write(this, isCreating, true);
            }
            // Everything after this token carries no token of its own; the SceneTail case reads it
            // back in exactly this order.
            WriteToken(Token.SceneTail, 0);

            // mode and current storey (write after objects and storeys to get current storey ctxt)
            Mode mode = Mode.Walk;
            // Flags are tested in this order, so aerial wins over sketch, sketch over area, area
            // over preview; with none set the mode is Walk.
            if (controller.aerialMode)
                mode = Mode.Aerial;
            else if (controller.sketchMode)
                mode = Mode.Sketch;
            else if (controller.areaMode)
                mode = Mode.AreaCalculate;
            else if (controller.previewMode) {
                if (controller.is2DPreview)
                    mode = Mode.Preview2D;
                else
                    mode = Mode.Preview3D;
            }           
            WriteByte((byte)mode);   
            // -1 when there is no current storey; the reader then finds no storey and leaves the
            // current one alone.
            WriteInt(controller.currentStorey != null ? controller.currentStorey.index : -1);

            //Save the mesurement related things
            WriteBool(controller.showMetricMeasurement);
            WriteBool(controller.showImperialMeasurement);

            WriteString(controller.disclaimerText);

            WriteBool(controller.showDisclaimerText);

            WriteBool(controller.show2DColour);

            {
                // A missing key makes the dictionary indexer throw, which the catch turns into a
                // false result.
                Dictionary<string, TransformMeta> imageReferenceTransform = controller.imageReference;
                // Each image reference is stored as position, angle and scale, the Vector2 form
                // the reader expects from version 25.
                WriteVector2(imageReferenceTransform[ImageReference.NORTH_POINT_STRING].ratioPosition);
                WriteFloat(imageReferenceTransform[ImageReference.NORTH_POINT_STRING].angle);
                WriteFloat(imageReferenceTransform[ImageReference.NORTH_POINT_STRING].scale);

                WriteBool(controller.showFirstLogo);
                WriteVector2(imageReferenceTransform[ImageReference.FIRST_LOGO_STRING].ratioPosition);
                WriteFloat(imageReferenceTransform[ImageReference.FIRST_LOGO_STRING].angle);
                WriteFloat(imageReferenceTransform[ImageReference.FIRST_LOGO_STRING].scale);

                WriteBool(controller.showSecondLogo);
                WriteVector2(imageReferenceTransform[ImageReference.SECOND_LOGO_STRING].ratioPosition);
                WriteFloat(imageReferenceTransform[ImageReference.SECOND_LOGO_STRING].angle);
                WriteFloat(imageReferenceTransform[ImageReference.SECOND_LOGO_STRING].scale);

                WriteBool(controller.showThirdLogo);
                WriteVector2(imageReferenceTransform[ImageReference.THIRD_LOGO_STRING].ratioPosition);
                WriteFloat(imageReferenceTransform[ImageReference.THIRD_LOGO_STRING].angle);
                WriteFloat(imageReferenceTransform[ImageReference.THIRD_LOGO_STRING].scale);

                WriteBool(controller.showWatermark);
                WriteVector2( imageReferenceTransform[ImageReference.WATERMARK_STRING].ratioPosition );
                WriteFloat( imageReferenceTransform[ImageReference.WATERMARK_STRING].angle );
                WriteFloat( imageReferenceTransform[ImageReference.WATERMARK_STRING].scale );
            }

            WriteString(MainSystem.areaGroups.previewLayerName);

            // store notes
            SceneNotes sceneNotes = MainSystem.sceneNotes;
            // The count tells the reader how many note records follow; each record's field order
            // must match the reader's.
            WriteInt(sceneNotes.count);
            foreach (Note note in sceneNotes.Notes) {
                NoteInfo info = note.info;
                WriteBool(info.isFromPortal);
                WriteString(info.type);
                WriteString(info.content);
                WriteString(info.backgroundColor);
                WriteString(info.textColour);

                WriteVector2(note.xformMeta.ratioPosition);
                WriteFloat(note.xformMeta.angle);
                WriteFloat(note.xformMeta.scale);

                // store notes save current storey info
                WriteInt(note.storey.index);
                WriteString(info.title);

                // save note's room with room ref
                GameObject roomRef = note.room != null ? note.room.gameObject : null;
                // The room is stored by id, or as an absent object when the note has no room; the
                // reader resolves it with Multiplayer.Find.
                WriteObjectId(roomRef);
            }

            WriteBool(controller.exportFile);

            // Four strings per option; the reader passes four ReadString calls, evaluated left to
            // right, straight into NoteInfo's title, content, text colour and background colour
            // slots.
            WriteInt(sceneNotes.customOptions.Count);
            foreach (NoteInfo noteInfo in sceneNotes.customOptions) {
                WriteString(noteInfo.title);
                WriteString(noteInfo.content);
                WriteString(noteInfo.textColour);
                WriteString(noteInfo.backgroundColor);
            }

            //persist the showNotes variable that gets changed to true when notes are shown while saving for preview
            //so that when file is loaded the state of the showNotes just before preview is reflected
            WriteBool(controller.showNotes);
        } catch (Exception e) {
            // Exceptions from any step end up here, including a missing image reference key.
            LogError("ApexFormat.Write failed: " + e);
            return false;
        }
        return true;
    }

    /******************************** READ DATA *******************************/

    /** Process one Token.\n
    +++ Note that it can write/push onto groupStack on reading token which has isGroup flag,
    +++ so no writing or reading token while iterating over groupStack.
    Reads the data fields of the given Token from file.
    @param flags contains the token flags. */
    void ProcessOneToken(Token token, short flags, List<string> errors = null) {
        // A group token is pushed as context, or skipped with its contents when the preceding
        // Object token was excluded.
        if (Utils.HasBit(flags, isGroup)) {
            if (skipNextGroup)
                SkipGroup();
            else
                ReadGroupStart(token, "" + token, errors);
            skipNextGroup = false;
            // Any payload the group reader left unread is passed over before the next token.
            SkipUntilToken();   // skip unrecognised data
            return;
        }

        // data tokens
        CameraController controller = CameraController.self;
        GameObject obj = null;
        // Cleared here so only a group directly after an excluded Object is skipped; the Object
        // case below sets it again.
        skipNextGroup = false;
        switch (token) {
            case Token.SceneHeader:
                // Loading a scene header replaces the current building, so it is deleted before
                // any of its data is read.
                WallVec.blockAutoWallThicknessForOneFrame = true;
                controller.DeleteBuilding(true, true);
                string appVersion = ReadString();
                if (debug > ApexDebugLevel.None) {
                    Log(" App version when saved: " + appVersion);
                }
                string expectedFile = ReadString();
                if (loadFileNameFromFile && expectedFile != null) {
                    controller.sceneFileName = expectedFile;
                } else  {
                    controller.sceneFileName = url;
                }
                // The scene name is the file name without extension, passed through
                // UnescapeFilename.
                controller.sceneName = Path.GetFileNameWithoutExtension(controller.sceneFileName)
                                        .UnescapeFilename();
                ReadPosRot(controller.transform, false); // ignore for version < 5;
                break;
            case Token.AutoSaveHeader:
                // Files before version 9 leave nothing to read here.
                if (version >= 9) {
                    controller.isAutoSave = ReadBool();
                    controller.originalSceneFileName = ReadString();
                    // The auto-save flag is kept only when the scene name contains "auto-save".
                    if (!(controller.sceneName.Contains("auto-save")) && controller.isAutoSave) {
                        controller.isAutoSave = false;
                    }
                }
                break;
            case Token.JSONFile:
                // Local recent room name, recent note and settings attributes are saved before the
                // file's preferences replace them.
                SelectRoomTypeDelegatesHandler.SaveLocalRecentRoomName();
                MainSystem.sceneNotes.SaveLocalRecentNote();
                MainSystem.userDataPrefs.SaveSettingsAttributeDataToDictionary();

                string jsonText = ReadString();
                // The file name follows the JSON only from version 46.
                if (version >= 46) {
                    string fileName = ReadString();
                    MainSystem.userPrefs.SetFileName(fileName);
                }
                MainSystem.userPrefs.GetDataFromJSONString(jsonText);
                break;
            case Token.DefaultWallThicknesses:      // for sketch
                float f = ReadFloat();
                // A stored 0 or negative outer thickness becomes 0.2, and below an inner one
                // becomes 0.1.
                if (f <= 0)
                    f = 0.2f;
                controller.settings.SetOuterWallThickness(f);
                f = ReadFloat();
                if (f <= 0)
                    f = 0.1f;
                controller.settings.SetInnerWallThickness(f);
                break;
            case Token.AddressProperty:
                if (version >= 11) {
                    MainSystem.addressProperty.Read(this);
                }
                break;
            case Token.AreaGroup:
                    // The version is passed on so AreaGroup can choose its own field layout.
                    AreaGroup.Read(this, version);
                break;
            case Token.SceneTail: {
                // small optimisation - reduce the number of CheckAndSetModeActiveStatus that have to be done
                controller.modeStatus = 2;
                
                // Storey heights are updated before the mode and current storey are restored.
                Storey.RequestUpdateStoreyHeights();
                Storey.UpdateStoreyHeights();
                

                // Mode byte and current storey index come first in the tail, matching Write.
                Mode mode = (Mode)(ReadByte());
                int currentStoreyIndex = ReadInt();

                // restore mode + storey. Ignore if mode not accessible.
                // We have to be careful to make sure that we try one of the modes that is accesible otherwise in the mode status the CheckAndSetModeStatus will result in an error
                // We try to match the mode that is currently working
                if(mode == Mode.Aerial)
                {
                    // Each saved mode falls back to sketch if it is not accessible, and sketch
                    // falls back to aerial; if neither is allowed no mode call is made.
                    if(MainSystem.userPrefs.isAerialModeAccessible)
                        controller.OnAerialMode(); 
                    else if(MainSystem.userPrefs.isSketchModeAccessible)
                         controller.OnSketchMode(); 
                }
                else if(mode == Mode.Sketch)
                {
                    if(MainSystem.userPrefs.isSketchModeAccessible)
                        controller.OnSketchMode(); 
                    else if(MainSystem.userPrefs.isAerialModeAccessible)
                         controller.OnAerialMode(); 
                }
                else if(mode == Mode.Preview2D)
                {
                    if(MainSystem.userPrefs.isPreviewModeAccessible)
                    {
                        // is2DPreview is set before OnPreviewMode so the preview opens in the
                        // stored 2D or 3D form.
                        controller.is2DPreview = true;
                        controller.OnPreviewMode();
                    }
                    else if(MainSystem.userPrefs.isSketchModeAccessible)
                        controller.OnSketchMode(); 
                }                           
                else if(mode == Mode.Preview3D)
                {
                    if(MainSystem.userPrefs.isPreviewModeAccessible)
                    {
                        controller.is2DPreview = false;
                        controller.OnPreviewMode();
                    }
                    else if(MainSystem.userPrefs.isSketchModeAccessible)
                        controller.OnSketchMode(); 
                }
                else if(mode == Mode.AreaCalculate)
                {
                    if(MainSystem.userPrefs.isCalculateModeAccessible)
                        controller.OnCalculateMode();
                    else if(MainSystem.userPrefs.isSketchModeAccessible)
                        controller.OnSketchMode(); 
                }
                else
                {
                    if(MainSystem.userPrefs.isWalkModeAccessible)
                        controller.OnWalkthroughMode();
                    else if(MainSystem.userPrefs.isSketchModeAccessible)
                        controller.OnSketchMode(); 
                }

                // In 2D mode any pending storey order is applied and LateUpdate run before the
                // saved storey is selected.
                if (controller.is2DMode) {
                    if (storeyOrder != null) {
                        Storey.RearrangeStoreys(storeyOrder);
                    }
                    storeyOrder = null;
                    controller.LateUpdate();    // Hmm, need this one; is a big hack.
                }
                
                // A stored -1, or an index with no storey, returns null and leaves the current
                // storey unchanged.
                Storey storey = Storey.FindStoreyByBottomUpIndex(currentStoreyIndex);
                if (storey != null)     // typically the bottommost storey is level 1, not level 0
                    controller.OnChangeStorey(storey.transform);
                    
                if(version >= 2) {
                    controller.showMetricMeasurement = ReadBool();
                    controller.showImperialMeasurement = ReadBool();
                }
                // Files before version 5 get winder stairs whose top and bottom sockets are both
                // connected marked as auto-created.
                if (version < 5) {
                    ObjectInfo objInfo = null;
                    while ((objInfo = controller.ForEachObject(objInfo)) != null) {
                        Stairs stairs = objInfo.GetStairs();
                        if (stairs != null && stairs.IsWinder()) {
                            SnapSocket topSocket = stairs.GetTopSocket();
                            SnapSocket bottomSocket = stairs.GetBottomSocket();
                            if (topSocket != null && topSocket.IsConnected() &&
                                    bottomSocket != null && bottomSocket.IsConnected()) {
                                stairs.GetObjectInfo().SetBit(ObjectFlags.AutoCreated);
                            }
                        }
                    }
                }

                if (version >= 6) {
                    controller.disclaimerText = ReadString();
                }
                
                if (version >= 14) {
                    controller.showDisclaimerText = ReadBool();
                }

                if (version >= 16) {
                    controller.show2DColour = ReadBool();
                }

                // From version 25 four image references are stored as Vector2 position, angle and
                // scale with show flags between; the watermark's own transform follows only from
                // version 26.
                if (version >= 25) {
                    controller.SetImageReferenceValue(ImageReference.NORTH_POINT_STRING, ReadVector2(),
                        ReadFloat(), ReadFloat(), false);
                    controller.showFirstLogo = ReadBool();
                    controller.SetImageReferenceValue(ImageReference.FIRST_LOGO_STRING, ReadVector2(),
                        ReadFloat(), ReadFloat(), false);
                    controller.showSecondLogo = ReadBool();
                    controller.SetImageReferenceValue(ImageReference.SECOND_LOGO_STRING, ReadVector2(),
                        ReadFloat(), ReadFloat(), false);
                    controller.showThirdLogo = ReadBool();
                    controller.SetImageReferenceValue(ImageReference.THIRD_LOGO_STRING, ReadVector2(),
                        ReadFloat(), ReadFloat(), false);
                    controller.showWatermark = ReadBool();
                    if( version >= 26 )
                    {
                        controller.SetImageReferenceValue( ImageReference.WATERMARK_STRING, ReadVector2(),
                            ReadFloat(), ReadFloat(), false );
                    }
                }
                else {
                   

                    // Versions 21 to 24 hold a Vector3 and a float that are read only to move past
                    // them.
                    if (version >= 21) {
                        //Legacy Compatibility
                        ReadVector3(); ReadFloat();
                    }

                    // Version 24 stored the references with Vector3 positions; they are read to
                    // advance the stream, then every reference is reset and hidden.
                    if (version >= 24) {
                        //Legacy Compatibility
                       
                        controller.SetImageReferenceValue(ImageReference.NORTH_POINT_STRING, ReadVector3(),
                            ReadFloat(), ReadFloat(), false);
                        controller.showFirstLogo = ReadBool();
                        controller.SetImageReferenceValue(ImageReference.FIRST_LOGO_STRING, ReadVector3(),
                            ReadFloat(), ReadFloat(), false);
                        controller.showSecondLogo = ReadBool();
                        controller.SetImageReferenceValue(ImageReference.SECOND_LOGO_STRING, ReadVector3(),
                            ReadFloat(), ReadFloat(), false);
                        controller.showThirdLogo = ReadBool();
                        controller.SetImageReferenceValue(ImageReference.THIRD_LOGO_STRING, ReadVector3(),
                            ReadFloat(), ReadFloat(), false);
                        controller.showWatermark = ReadBool();

                        controller.imageReference[ImageReference.NORTH_POINT_STRING].Reset();
                        controller.showFirstLogo = false;
                        controller.imageReference[ImageReference.FIRST_LOGO_STRING].Reset();
                        controller.showSecondLogo = false;
                        controller.imageReference[ImageReference.SECOND_LOGO_STRING].Reset();
                        controller.showThirdLogo = false;
                        controller.imageReference[ImageReference.THIRD_LOGO_STRING].Reset();
                        controller.showWatermark = false;
                        controller.imageReference[ImageReference.WATERMARK_STRING].Reset();
                    }
                }

                // Uses version.CanLoad rather than a plain comparison for the preview layer name.
                if (version.CanLoad(34)) {
                    MainSystem.areaGroups.previewLayerName = ReadString ("PreviewLayerName");
                }

                if (version >= 35) {
                    int noteCount = ReadInt();
                    for (int i = 0; i < noteCount; i++) {
                        bool isPortal = ReadBool();
                        string type = ReadString();
                        string noteContent = ReadString();
                        string noteBackgroundColor = ReadString();
                        string noteTextColor = ReadString();
                        Vector2 noteRatioPosition = ReadVector2();
                        float noteAngle = ReadFloat();
                        float noteScale = ReadFloat(); 

                        // Files older than NOTES_STOREY_CUSTOM keep the title "NoSavedTitle" and a
                        // null storey, so their notes are read but never created.
                        string title = "NoSavedTitle";
                        Storey noteStorey = null;
                        if (version >= AppVersion.NOTES_STOREY_CUSTOM) {
                            int noteStoreyIndex = ReadInt();
                            noteStorey = controller.GetStorey(noteStoreyIndex);
                            title = ReadString();
                        }

                        ArchRoom noteRoom = null;
                        if (version.CanLoad(AppVersion.NOTES_IN_ROOM)) {
                            // The stored room id is resolved with Multiplayer.Find; an unknown id
                            // leaves noteRoom null.
                            GameObject roomRef = Multiplayer.Find(ReadObjectId());
                            if (roomRef != null)
                                noteRoom = roomRef.GetComponent<ArchRoom>();
                        }

                        // storey may be null if written before the storey was saved with notes.
                        // then in that case don't create it.
                        
                        NoteInfo noteInfo=new NoteInfo (isPortal, type, title, noteContent, noteTextColor, noteBackgroundColor);

                        // A note is created only when its storey is known; its transform values
                        // are copied into xformMeta afterwards.
                        if (noteStorey != null) {
                            Note note = Note.Create (noteInfo);
                            
                            note.RelateToStorey (noteStorey);

                            note.RelateToRoom(noteRoom);
                            TransformMeta meta = note.xformMeta;
                            meta.ratioPosition = noteRatioPosition;
                            meta.angle = noteAngle;
                            meta.scale = noteScale;
                        }
                    }
                }

                if (version >= 36)
                    controller.exportFile = ReadBool();

                if (version >= AppVersion.NOTES_STOREY_CUSTOM) {
                    int customOptionCount = ReadInt();
                    for (int i = 0; i < customOptionCount; ++i) {
                        // Custom options are added to the existing list, not replacing it; the
                        // four reads fill title, content, text colour and background colour in
                        // order.
                        NoteInfo noteInfo = new NoteInfo(false, "", ReadString(), ReadString(), ReadString(), ReadString());
                        MainSystem.sceneNotes.customOptions.Add(noteInfo);
                    }
                }

                //persist the showNotes variable that gets changed to true when notes are shown while saving for preview
                //so that when file is loaded the state of the showNotes just before preview is reflected
                if (version >= 42)
                    controller.showNotes = ReadBool();

                //Added to enforce preview mode on loading a file that was saved as image file
                bool isCommandLine = controller.commandLineHandler.hasCommanLineParameter;
                // A file saved for export and opened from the command line is forced into 2D
                // preview; if it was saved in Walk or Aerial mode the storey order and current
                // storey are applied again.
                if (controller.exportFile && isCommandLine) {
                    controller.is2DPreview = true;
                    controller.OnPreviewMode();
                    if (mode == Mode.Walk || mode == Mode.Aerial) {
                        if (storeyOrder != null) {
                            Storey.RearrangeStoreys(storeyOrder);
                        }
                        storeyOrder = null;
                        controller.LateUpdate(); // Hmm, need this one; is a big hack.
                        storey = Storey.FindStoreyByBottomUpIndex(currentStoreyIndex);
                        if (storey != null)
                            controller.OnChangeStorey(storey.transform);
                    }
                }

                // parameter differentiates versions less than 12 from later ones
                controller.PostSceneLoad(this, version < 12);
                break;
            }
            case Token.EndGroup:
                // Pops the group context opened by the matching group start.
                ReadGroupEnd();
                break;
            case Token.BuildingRegions:
                // all the building regions before floors because the ids are needed when the floors are set up
                BuildingRegion.ReadAllRegions(this);
                break;
            case Token.Storey:
                // Per-type readers return the object they read or created; excluded kinds are not
                // read and SkipUntilToken below passes over their data.
                obj = Storey.Read(this, flags);
                break;
            case Token.Wall:
                obj = Wall.Read(this, flags);
                break;
            case Token.WallVec:
                WallVec.Read(this, flags);
                break;
            case Token.Room:
                obj = ArchRoom.Read(this, flags);
                break;
            case Token.Door:
                // Exclusion bit 1 leaves doors out.
                if (!Utils.HasBit(exclusionFlags, 1)) {
                    obj = Door.Read(this, flags);
                }
                break;
            case Token.Window:
                if (!Utils.HasBit(exclusionFlags, 2)) {
                    obj = Window.Read(this, flags);
                }
                break;
            case Token.EmptyOpening:
                obj = EmptyOpening.Read(this, flags);
                break;
            case Token.Object:
                // Excluded objects also set skipNextGroup, so the group that follows the object
                // token is skipped too.
                if (!Utils.HasBit(exclusionFlags, 4)) {
                    obj = ObjectInfo.Read(this, flags);
                } else {
                    skipNextGroup = true;
                }
                break;
            case Token.Hole:
                obj = HoleObject.Read(this, flags);
                break;
            case Token.Dampness:
                if (!Utils.HasBit(exclusionFlags, 8)) {
                    obj = DampnessObject.Read(this, flags);
                }
                break;
        }
        // Only the first object created during this read is recorded.
        if (obj != null && firstCreatedObject == null && Utils.HasBit(flags, isCreating))
            firstCreatedObject = obj;
        // Moves past any fields a reader did not consume, so a shorter or older reader still lands
        // on the next token.
        SkipUntilToken();  // in case data left unread
    }

    // Read scene data. readType determines how the token flags are adjusted
    // (undo flips creation flags, paste properties clears them).
    public bool Read(ReadType _readType, List<string> errors = null) {
        // The highest storey before reading is passed to the final RearrangeStoreys call.
        Storey for_rearrange = Storey.highest;
        readType = _readType;
        try {
            // A negative version means none was stored, so the data is read as currentVersion.
            if (version < 0) {
                version = currentVersion;
            }
            // Pasted objects get fresh ids so they do not clash with the objects they were copied
            // from.
            if (readType == ReadType.Paste) {
                this.allocateNewIds = true;
            }

            while (!IsEndOfStream()) {
                Token token = (Token)ReadToken(out short flags);    // scan until found Token
                // A token at or below Undefined ends the read.
                if (token <= Token.Undefined) {
                    break;
                }
                if (readType == ReadType.Undo) {
                    // For undo, any token with a creation bit has both bits flipped, turning a
                    // logged creation into a deletion and the reverse.
                    if (Utils.HasAnyBit(flags, creationMask)) {
                        flags = (short)(flags ^ creationMask);
                    }
                } else if (readType == ReadType.PasteProperties) {
                    // Paste properties clears both bits, 0x0800 becoming 0, so existing objects
                    // are found by id and updated rather than created or removed.
                    flags = (short)Utils.ClearBits(flags, creationMask);
                }
                ProcessOneToken(token, flags, errors);

            }
            // now set all the storeys to the correct indexes
            if(storeyOrder != null)
            {
                // Applies any storey order the scene tail did not already consume.
                Storey.RearrangeStoreys( storeyOrder, false, false, for_rearrange ); // just in case any left
            }
            storeyOrder = null;
            // Pending room requests of area groups are applied after all tokens have been
            // processed.
            MainSystem.areaGroups.ApplyPendingRoomRequests();
        } catch (Exception e) {
            // Any exception stops the read and returns false, leaving the scene partly loaded.
            LogError("ApexFormat.Read failed: " + e);
            return false;
        }
        return true;
    }

    /********************************* UTILS **********************************/

    public bool CanLoad(int requiredVersion) {
        // Same check the SceneTail case uses through version.CanLoad.
        return version.CanLoad(requiredVersion);
    }

    // a convenient static method for debugging ApexFormat files
    public static void LogData(ref byte[] data, ApexDebugLevel _debug = ApexDebugLevel.Full,
                                string title = null) {
        // Passes this format's flag mask and naming callbacks so the base can log the stream with
        // readable tokens and flags.
        LogData(ref data, apexFormatFlagMask, TokenName, FlagNames, _debug, title);
    }
}
