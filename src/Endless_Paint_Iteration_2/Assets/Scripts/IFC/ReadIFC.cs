/*
 * Holds the building's prefabs, profile assets, materials and sizes, reached through the static
 * self set in Awake, and makes scene and catalogue objects from them. Read reads the whole stream
 * as text, and ParseNodes maps the DATA section into the nodes field by entity id. ReadUnits then
 * sets lengthScale, and Read creates or reuses storeys sorted by elevation, maps contained
 * elements to storeys and passes each wall node to CreateWall. CreateWall gets a wall's placement,
 * axis or body rectangle, thickness and height through the placement and argument helpers. These
 * helpers read nodes and lengthScale, so they work only on the file Read has last parsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

using Object = UnityEngine.Object;

/// <summary>
/// The registry of the building's prefabs, profile assets, materials and sizes (on the building object, ReadIFC.self),
/// and the importer of IFC files (STEP physical files): their storeys and walls become the scene's.
/// </summary>
public class ReadIFC : MonoBehaviour {
    /// <summary>
    /// CreateGameObject picks a tag from this value. The Column variants share the tag of their
    /// plain counterpart.
    /// </summary>
    public enum GeometryType { SKIRTING, CORNICE, ARCHITRAVE, DOWNLIGHT, ColumnSkirting, ColumnCornice }

    /// <summary>
    /// Set in Awake; null until a ReadIFC has woken.
    /// </summary>
    public static ReadIFC self;

    [Header("Prefabs")]
    public GameObject wallPrefab;
    public GameObject holePrefab;
    public GameObject doorRootPrefab;
    public GameObject doorGeomPrefab;
    public GameObject doorPanelPrefab;
    public GameObject windowPrefab;
    public GameObject emptyOpeningPrefab;
    public GameObject stairsPrefab;
    public GameObject objectPrefab;
    public GameObject swappedPrefab;
    public GameObject scaleNodePrefab;
    public GameObject columnPrefab;
    public GameObject beamPrefab;
    public GameObject storeyPrefab;
    public GameObject roomPrefab;
    public GameObject ceilingPrefab;
    public GameObject roofPrefab;
    public GameObject downlightPrefab;

    [Header("Profiles")]
    public TextAsset skirtingAsset;
    public TextAsset corniceAsset;
    public TextAsset windowArchAsset;
    public TextAsset doorArchAsset;
    public TextAsset sillAsset;
    public TextAsset apronAsset;
    /// <summary>
    /// For example, a profile coordinate of 50 in an asset becomes 0.05.
    /// </summary>
    public float profileScale = 0.001f;         // profile assets are in mm

    [Header("Materials")]
    public Material beamMaterial;
    public Material columnMaterial;
    public Material stepMaterial;
    public Material riserMaterial;
    public Material stairSupportMaterial;

    [Header("Sizes")]
    public float ceilingToFloor = 0.3f;         // thickness between a ceiling and the floor above
    public float downlightSpacing = 1.2f;
    public float stairHeadHeight = 2.0f;        // least head room over stairs
    public float noStairHoleHeight = 2.4f;      // stairs that stop this far below the ceiling need no hole

    /// <summary>
    /// CreateWall sets this to each wall's storey, and Read ends by setting it to the lowest
    /// storey. InstantiateObject prefers it over the camera's storey.
    /// </summary>
    [NonSerialized] public Storey currentStorey;

    void Awake() {
        self = this;
    }

    /// <summary>
    /// Makes a scene object of the given kind: a downlight, or an empty mesh object for a skirting, cornice or architrave
    /// (with its SkirtingObj), named and put under parent.
    /// </summary>
    public GameObject CreateGameObject(GeometryType type, string name, Transform parent, Mesh mesh = null) {
        GameObject obj;
        if (type == GeometryType.DOWNLIGHT) {
            // A downlight is the prefab, or a bare GameObject when there is none. It gets a
            // Downlight component if it lacks one.
            if (downlightPrefab != null) {
                obj = Instantiate(downlightPrefab, parent, false);
            } else {
                obj = new GameObject();
                obj.transform.SetParent(parent, false);
            }
            if (obj.GetComponent<Downlight>() == null)
                obj.AddComponent<Downlight>();
            obj.tag = "Downlight";
        } else {
            // Every other type gets a SkirtingObj and a MeshCollider. ARCHITRAVE reaches the
            // default tag.
            obj = Utils.CreateEmptyMeshObject(name, null, parent);
            obj.AddComponent<SkirtingObj>();
            obj.AddComponent<MeshCollider>();
            switch (type) {
                case GeometryType.SKIRTING:
                case GeometryType.ColumnSkirting:
                    obj.tag = "Skirting";
                    break;
                case GeometryType.CORNICE:
                case GeometryType.ColumnCornice:
                    obj.tag = "Cornice";
                    break;
                default:
                    obj.tag = "Architrave";
                    break;
            }
        }
        // The name is set last, so it also replaces the clone name of an instantiated prefab.
        obj.name = name;
        if (mesh != null)
            Utils.SetObjectMesh(obj, mesh);
        return obj;
    }

    /// <summary>
    /// Makes a saved catalogue object again: its catalogue entry by unique id (else the given info), imported into the
    /// current storey; the object's own geometry downloads later.
    /// </summary>
    public GameObject InstantiateObject(string name, SharedObjectInfo sharedInfo, int uniqueId, bool interactive, int version) {
        SharedObjectInfo info = null;
        // The catalogue is searched only for a uniqueId of 0 or more. Otherwise the given info is
        // used, and the uniqueId is written into it, even when negative.
        if (uniqueId >= 0)
            ObjectIdMap.objectIDMap.TryGetValue(uniqueId, out info);
        if (info == null) {
            info = sharedInfo;
            if (info != null)
                info.uniqueId = uniqueId;
        } else if (sharedInfo != null) {
            // the saved geometry type and size win over the catalogue's
            info.geomType = sharedInfo.geomType;
        }
        if (info == null)
            return null;
        // Without a storey the object is imported with a null parent.
        Storey storey = currentStorey != null ? currentStorey : CameraController.self.currentStorey;
        return CameraController.self.StartImportingObject(info.url, name, info, storey != null ? storey.transform : null, interactive);
    }

    #region IFC import
    /// <summary>
    /// Filled by Read and read by every helper below.
    /// </summary>
    Dictionary<int, IFCNode> nodes;
    float lengthScale = 1f;

    /// <summary>
    /// Reads an IFC file: each IFCBUILDINGSTOREY becomes a storey (the lowest reuses the scene's first storey) and each
    /// wall a Wall along its axis, with the thickness and height of its body. The xml stream (the file's companion data)
    /// may be null. Returns false when the file holds no building.
    /// </summary>
    public bool Read(Stream stream, string url, bool interactive, Stream xml) {
        if (stream == null)
            return false;
        string text;
        // The reader leaves the caller's stream open, and it detects a byte-order mark before
        // falling back to UTF-8.
        using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            text = reader.ReadToEnd();
        nodes = ParseNodes(text);
        if (nodes.Count == 0) {
            Utils.LogError("ReadIFC.Read(): no data in " + url);
            return false;
        }
        // Runs after ParseNodes because it scans nodes, and before any geometry because every
        // length is multiplied by lengthScale.
        ReadUnits();

        // storeys, lowest first
        var storeyNodes = new List<IFCNode>();
        foreach (var node in nodes.Values)
            if (node.cmd == "IFCBUILDINGSTOREY")
                storeyNodes.Add(node);
        // Argument 9 of IFCBUILDINGSTOREY is its elevation. A missing or unparsable elevation
        // counts as 0.
        storeyNodes.Sort((a, b) => ArgFloat(a, 9).CompareTo(ArgFloat(b, 9)));

        var storeyOf = new Dictionary<int, Storey>();
        for (int i = 0; i < storeyNodes.Count; i++) {
            // The name is argument 2 when it is a quoted string; otherwise, e.g. for $, the storey
            // is called "Level n" by its sorted position.
            string name = ArgString(storeyNodes[i], 2) ?? ("Level " + (i + 1));
            Storey storey = (i == 0 && Storey.lowest != null) ? Storey.lowest : Storey.AddStorey(name);
            storey.gameObject.name = name;
            storeyOf[storeyNodes[i].id] = storey;
        }

        // which storey holds each element
        var elementStorey = new Dictionary<int, Storey>();
        foreach (var node in nodes.Values) {
            // Argument 4 lists the related elements and argument 5 is the containing structure.
            // Containers that are not storeys are skipped, so their elements later fall back to
            // the lowest storey. An element listed twice keeps the last relation read.
            if (node.cmd != "IFCRELCONTAINEDINSPATIALSTRUCTURE" || node.args.Length < 6)
                continue;
            if (!storeyOf.TryGetValue(Ref(node.args[5]), out Storey storey))
                continue;
            foreach (string element in List(node.args[4]))
                elementStorey[Ref(element)] = storey;
        }

        int numWalls = 0;
        foreach (var node in new List<IFCNode>(nodes.Values)) {
            if (node.cmd != "IFCWALLSTANDARDCASE" && node.cmd != "IFCWALL")
                continue;
            // Walls with no storey relation go to Storey.lowest. They are skipped only when no
            // storey exists at all.
            if (!elementStorey.TryGetValue(node.id, out Storey storey))
                storey = Storey.lowest;
            if (storey == null)
                continue;
            if (CreateWall(node, storey))
                numWalls++;
        }
        CameraController.self.currentStorey = currentStorey = Storey.lowest;
        Utils.Log("ReadIFC: " + url + ": " + storeyNodes.Count + " storeys, " + numWalls + " walls");
        // A file with nodes but no storeys and no walls returns false.
        return storeyNodes.Count > 0 || numWalls > 0;
    }

    bool CreateWall(IFCNode wallNode, Storey storey) {
        // Argument 5 is the object placement and argument 6 the product shape. A wall node with
        // fewer than 7 arguments is not built.
        if (wallNode.args.Length < 7)
            return false;
        Matrix4x4 placement = Placement(Ref(wallNode.args[5]));
        Vector3? start = null, end = null;
        float thickness = -1f, height = -1f;

        // The shape's argument 2 lists representations. Each representation has its identifier at
        // argument 1 and its items at argument 3.
        IFCNode shape = Get(Ref(wallNode.args[6]));
        if (shape != null && shape.args.Length >= 3) {
            foreach (string repRef in List(shape.args[2])) {
                IFCNode rep = Get(Ref(repRef));
                if (rep == null || rep.args.Length < 4)
                    continue;
                string kind = ArgString(rep, 1);
                foreach (string itemRef in List(rep.args[3])) {
                    IFCNode item = Get(Ref(itemRef));
                    if (item == null)
                        continue;
                    // Only the first and last polyline points are used; intermediate vertices are
                    // ignored.
                    if (kind == "Axis" && item.cmd == "IFCPOLYLINE") {
                        var pts = List(item.args[0]);
                        if (pts.Count >= 2) {
                            start = Point(Ref(pts[0]));
                            end = Point(Ref(pts[pts.Count - 1]));
                        }
                    } else if (kind == "Body" && item.cmd == "IFCEXTRUDEDAREASOLID" && item.args.Length >= 4) {
                        // The extrusion depth (argument 3) becomes the height, and the rectangle's
                        // YDim (argument 4) the thickness.
                        height = ArgFloat(item, 3) * lengthScale;
                        IFCNode profile = Get(Ref(item.args[0]));
                        if (profile != null && profile.cmd == "IFCRECTANGLEPROFILEDEF" && profile.args.Length >= 5) {
                            thickness = ArgFloat(profile, 4) * lengthScale;
                            // When no axis has been read yet, the rectangle's XDim gives the ends.
                            // For example, XDim 4000 gives ±2000 in local units, scaled only later
                            // together with the axis points. An Axis representation listed after
                            // the Body still overwrites these ends.
                            if (start == null) {
                                // no axis: the rectangle's length runs along the wall's x axis
                                Matrix4x4 local = Placement3D(Ref(item.args[1])) * Placement2D(Ref(profile.args[2]));
                                float halfLength = ArgFloat(profile, 3) / 2f;
                                start = local.MultiplyPoint3x4(new Vector3(-halfLength, 0, 0));
                                end = local.MultiplyPoint3x4(new Vector3(halfLength, 0, 0));
                            }
                        }
                    }
                }
            }
        }
        if (start == null || end == null)
            return false;
        // The fallback stays -1 when no material layers are found.
        if (thickness <= 0)
            thickness = MaterialLayerThickness(wallNode.id);

        // The ends are scaled first, then placed (the placement's translation is already scaled),
        // then turned into Unity axes.
        Vector3 startPt = ToUnity(placement.MultiplyPoint3x4(start.Value * lengthScale));
        Vector3 endPt = ToUnity(placement.MultiplyPoint3x4(end.Value * lengthScale));
        // The placement's height is dropped, so every wall stands on its storey's floor.
        startPt.y = endPt.y = 0;
        // Walls shorter than 1 mm are not built.
        if ((endPt - startPt).magnitude < 0.001f)
            return false;
        if (height <= 0)
            height = storey.GetCeilingHeight();
        currentStorey = storey;
        WallVec.wallSidesHaveBeenSet = true;    // joined as they are made (as .mdl walls): a free end gets a joint of its own
        return Wall.CreateWall(startPt, endPt, thickness, height, storey, Wall.Option_SnapBoth | Wall.Option_FixNeighbouringLocks) != null;
    }

    // the total thickness of the material layers given to an element (or -1)
    float MaterialLayerThickness(int elementId) {
        foreach (var node in nodes.Values) {
            if (node.cmd != "IFCRELASSOCIATESMATERIAL" || node.args.Length < 6)
                continue;
            bool found = false;
            foreach (string r in List(node.args[4]))
                found |= Ref(r) == elementId;
            if (!found)
                continue;
            IFCNode material = Get(Ref(node.args[5]));
            if (material != null && material.cmd == "IFCMATERIALLAYERSETUSAGE")
                material = Get(Ref(material.args[0]));
            if (material == null || material.cmd != "IFCMATERIALLAYERSET")
                continue;
            float total = 0;
            foreach (string layerRef in List(material.args[0])) {
                IFCNode layer = Get(Ref(layerRef));
                if (layer != null && layer.args.Length >= 2)
                    total += ArgFloat(layer, 1);
            }
            if (total > 0)
                return total * lengthScale;
        }
        return -1f;
    }

    void ReadUnits() {
        // lengthScale goes back to 1 each call. The last IFCSIUNIT for length in metres sets it
        // from its prefix (argument 2). A $ or any other prefix, or no such unit at all, leaves 1.
        lengthScale = 1f;
        foreach (var node in nodes.Values) {
            if (node.cmd == "IFCSIUNIT" && node.args.Length >= 4 && node.args[1] == ".LENGTHUNIT." && node.args[3] == ".METRE.") {
                switch (node.args[2]) {
                    case ".MILLI.": lengthScale = 0.001f; break;
                    case ".CENTI.": lengthScale = 0.01f; break;
                    case ".DECI.": lengthScale = 0.1f; break;
                    default: lengthScale = 1f; break;
                }
            }
        }
    }

    // IFC is right-handed with z up; Unity is left-handed with y up
    static Vector3 ToUnity(Vector3 v) {
        // The y and z axes are swapped, which also flips handedness; for example, (1, 2, 3)
        // becomes (1, 3, 2).
        return new Vector3(v.x, v.z, v.y);
    }

    // the world matrix (IFC axes, IFC units except the translation, which is scaled) of an IFCLOCALPLACEMENT
    Matrix4x4 Placement(int id) {
        // Recurses through PlacementRelTo (argument 0) while it is a reference, and composes
        // parent × local down to this placement. Only the translations are scaled. A node that
        // cannot be resolved gives identity.
        IFCNode node = Get(id);
        if (node == null || node.cmd != "IFCLOCALPLACEMENT" || node.args.Length < 2)
            return Matrix4x4.identity;
        Matrix4x4 parent = node.args[0].StartsWith("#") ? Placement(Ref(node.args[0])) : Matrix4x4.identity;
        Matrix4x4 local = Placement3D(Ref(node.args[1]));
        Vector4 t = local.GetColumn(3);
        local = new Matrix4x4(local.GetColumn(0), local.GetColumn(1), local.GetColumn(2),
            new Vector4(t.x * lengthScale, t.y * lengthScale, t.z * lengthScale, 1));
        return parent * local;
    }

    Matrix4x4 Placement3D(int id) {
        IFCNode node = Get(id);
        if (node == null || node.args.Length < 1)
            return Matrix4x4.identity;
        if (node.cmd == "IFCAXIS2PLACEMENT2D")
            return Placement2D(id);
        // Argument 1 is the z axis and argument 2 the reference x direction; either defaults when
        // absent. The x axis is made perpendicular to z, and y = z × x. For example, z (0,0,1) and
        // x (1,0,0) give y (0,1,0).
        Vector3 origin = Point(Ref(node.args[0]));
        Vector3 zAxis = node.args.Length > 1 && node.args[1].StartsWith("#") ? Point(Ref(node.args[1])).normalized : Vector3.forward;
        Vector3 xAxis = node.args.Length > 2 && node.args[2].StartsWith("#") ? Point(Ref(node.args[2])).normalized : Vector3.right;
        xAxis = (xAxis - Vector3.Dot(xAxis, zAxis) * zAxis).normalized;
        Vector3 yAxis = new Vector3(zAxis.y * xAxis.z - zAxis.z * xAxis.y, zAxis.z * xAxis.x - zAxis.x * xAxis.z, zAxis.x * xAxis.y - zAxis.y * xAxis.x);
        // The columns are x, y, z and origin; the Vector3 axes convert to Vector4 with w 0.
        return new Matrix4x4(xAxis, yAxis, zAxis, new Vector4(origin.x, origin.y, origin.z, 1));
    }

    Matrix4x4 Placement2D(int id) {
        IFCNode node = Get(id);
        if (node == null || node.args.Length < 1)
            return Matrix4x4.identity;
        // Builds a 2D placement: y is x turned 90° counterclockwise, and z is unchanged. For
        // example, x (0,1) gives y (-1,0).
        Vector3 origin = Point(Ref(node.args[0]));
        Vector3 xAxis = node.args.Length > 1 && node.args[1].StartsWith("#") ? Point(Ref(node.args[1])).normalized : Vector3.right;
        return new Matrix4x4(new Vector4(xAxis.x, xAxis.y, 0, 0), new Vector4(-xAxis.y, xAxis.x, 0, 0),
            new Vector4(0, 0, 1, 0), new Vector4(origin.x, origin.y, 0, 1));
    }

    // IFCCARTESIANPOINT or IFCDIRECTION, as given (IFC axes and units)
    Vector3 Point(int id) {
        IFCNode node = Get(id);
        if (node == null || node.args.Length < 1)
            return Vector3.zero;
        // At most three coordinates are read. A 2D point gets z 0, and a missing node gives the
        // zero vector.
        var coords = List(node.args[0]);
        var v = Vector3.zero;
        for (int i = 0; i < coords.Count && i < 3; i++)
            v[i] = ParseFloat(coords[i]);
        return v;
    }

    IFCNode Get(int id) {
        return nodes.TryGetValue(id, out IFCNode node) ? node : null;
    }

    /// <summary>
    /// "#12" gives 12. Anything else, such as $ or *, gives -1.
    /// </summary>
    static int Ref(string arg) {
        arg = arg.Trim();
        if (arg.StartsWith("#") && int.TryParse(arg.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
            return id;
        return -1;
    }

    static float ParseFloat(string s) {
        // Parsing uses the invariant culture, so "1.5" reads the same in any locale. An unparsable
        // value gives 0.
        float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f);
        return f;
    }

    static float ArgFloat(IFCNode node, int index) {
        return index < node.args.Length ? ParseFloat(node.args[index]) : 0f;
    }

    /// <summary>
    /// Only quoted strings are returned, with doubled quotes collapsed, so 'It''s' gives It's. $
    /// and unquoted values give null.
    /// </summary>
    static string ArgString(IFCNode node, int index) {
        if (index >= node.args.Length)
            return null;
        string s = node.args[index].Trim();
        if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'')
            return s.Substring(1, s.Length - 2).Replace("''", "'");
        return null;
    }

    // the items of a list argument "(a,b,c)"
    static List<string> List(string arg) {
        arg = arg.Trim();
        // The outer brackets are dropped, so "(#1,#2)" gives #1 and #2. Non-lists and "()" give an
        // empty list.
        if (arg.Length < 2 || arg[0] != '(')
            return new List<string>();
        return SplitArgs(arg.Substring(1, arg.Length - 2));
    }

    // splits at the commas that are outside brackets and strings
    static List<string> SplitArgs(string s) {
        var result = new List<string>();
        // Nested lists and quoted text stay whole: "#1,(2.,3.),'a,b'" gives three items. A doubled
        // quote toggles the string flag twice, leaving it as it was.
        int depth = 0, start = 0;
        bool inString = false;
        for (int i = 0; i < s.Length; i++) {
            char c = s[i];
            if (c == '\'') inString = !inString;
            else if (inString) continue;
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0) {
                result.Add(s.Substring(start, i - start).Trim());
                start = i + 1;
            }
        }
        // An empty or blank input gives no items, but a trailing comma yields a final empty item.
        if (s.Trim().Length > 0)
            result.Add(s.Substring(start).Trim());
        return result;
    }

    // the "#id=CMD(args);" entries of the DATA section
    static Dictionary<int, IFCNode> ParseNodes(string text) {
        var result = new Dictionary<int, IFCNode>();
        // Parsing starts after the first "DATA;" and stops at ENDSEC. A statement ends at a
        // semicolon outside a string.
        int data = text.IndexOf("DATA;", StringComparison.Ordinal);
        if (data < 0)
            return result;
        var statement = new StringBuilder();
        bool inString = false;
        for (int i = data + 5; i < text.Length; i++) {
            char c = text[i];
            if (c == '\'') inString = !inString;
            if (c == ';' && !inString) {
                string st = statement.ToString().Trim();
                statement.Length = 0;
                if (st == "ENDSEC")
                    break;
                int eq = st.IndexOf('=');
                int open = st.IndexOf('(');
                // Only "#id=CMD(...)" statements are kept, so lines of any other shape are
                // skipped. For example, "#5=IFCWALL(...)" gives id 5 and cmd IFCWALL. The cmd is
                // uppercased, and a repeated id keeps the last statement.
                if (!st.StartsWith("#") || eq < 0 || open < eq || !st.EndsWith(")"))
                    continue;
                var node = new IFCNode();
                if (!int.TryParse(st.Substring(1, eq - 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out node.id))
                    continue;
                node.cmd = st.Substring(eq + 1, open - eq - 1).Trim().ToUpperInvariant();
                // Arguments are taken between the first "(" and the final ")".
                node.args = SplitArgs(st.Substring(open + 1, st.Length - open - 2)).ToArray();
                result[node.id] = node;
            } else if (c != '\r' && c != '\n' || inString) {
                statement.Append(c);
            }
        }
        return result;
    }
    #endregion
}
