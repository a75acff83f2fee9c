/*
 * Groups area meshes so their metric area can be summed, either over a whole group or only over
 * meshes in one building region. AreaGroup owns a set of meshes and keeps a two-way link, so each
 * mesh also records the groups it is in. LayerGroup collects several AreaGroups and merges their
 * meshes into one list. HighlightedAreas creates overlay objects that reuse an area mesh's
 * geometry and keeps track of them so they can be destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public class AreaGroupStrategy
    {
        /// <summary>
        /// When null, totalArea counts every mesh; otherwise it counts only meshes whose
        /// areaDependency reports this region.
        /// </summary>
        private BuildingRegion regionFilter;
        
        public void SetRegionFilter(BuildingRegion buildingRegion)
        {
            regionFilter = buildingRegion;
        }
        
        public ConvertibleValue convertibleTotal => ConvertibleValue.Create(totalArea);

        /// <summary>
        /// Sums metricArea over allMeshes, so a subclass that overrides allMeshes changes what is
        /// summed. Example: meshes of 10 and 5 with only the first in the filter region gives 10.
        /// </summary>
        public float totalArea
        {
            get
            {
                float area = 0f;
                AreaMesh[] elements = allMeshes;

                if (regionFilter == null)
                {
                    foreach (AreaMesh element in elements)
                    {
                        area += element.metricArea;
                    }
                }
                else
                {
                    foreach (AreaMesh element in elements)
                    {
                        if (element.areaDependency.HasRegion(regionFilter))
                        {
                            area += element.metricArea;
                        }
                    }
                }
                return area;
            }
        }

        public virtual AreaMesh[] allMeshes {get; protected set;}
    }

    public sealed class LayerGroup : AreaGroupStrategy
    {
        private string[] _areaNames = new string[0];
        private LayerPref layerPref;

        public LayerGroup(LayerPref layerPref)
        {
            this.layerPref = layerPref;
            groups = new HashSet<AreaGroup>();
        }
        
        public string shownName
        {
            get
            {
                if (layerPref == null)
                    return "Default";
                
                return layerPref.layerName;
            }
        }

        public HashSet<AreaGroup> groups { get; private set; }
        
        private static HashSet<AreaMesh> temporaryAllMeshSet = new HashSet<AreaMesh>();
        /// <summary>
        /// Merges the meshes of every member group through a shared static set, so a mesh held by
        /// two groups of the layer is counted once in totalArea.
        /// </summary>
        public override AreaMesh[] allMeshes
        {
            get
            {
                foreach (AreaGroup group in groups)
                {
                    foreach (AreaMesh mesh in group.allMeshes)
                    {
                        temporaryAllMeshSet.Add(mesh);
                    }
                }

                return temporaryAllMeshSet.ToCleanArray();
            }
        }
        
        /// <summary>
        /// Starts false, so areaNames returns the empty array until AddGroup, RemoveGroup or Clear
        /// has been called at least once.
        /// </summary>
        private bool isAreaNamesChanged;

        /// <summary>
        /// Rebuilt only when flagged. Groups are sorted by areaType.orderId, and groups without a
        /// type get int.MaxValue so they come last. Example: orderIds 3, none and 1 give names in
        /// the order 1, 3, none.
        /// </summary>
        public string[] areaNames
        {
            get
            {
                if (isAreaNamesChanged)
                {
                    _areaNames = new string[groups.Count];

                    int i = 0;
                    foreach (AreaGroup group in groups.OrderBy(o => o.areaType != null ? o.areaType.orderId : int.MaxValue))
                    {
                        _areaNames[i] = group.areaName;
                        i++;
                    }

                    isAreaNamesChanged = false;
                }

                return _areaNames;
            }
        }

        public void AddGroup(AreaGroup group)
        {
            // A null group is not stored, but the names are still flagged for rebuild.
            if (group != null)
            {
                groups.Add(group);
            }
            isAreaNamesChanged = true;
        }

        public void RemoveGroup(AreaGroup group)
        {
            groups.Remove(group);
            isAreaNamesChanged = true;
        }

        public void Clear()
        {
            groups.Clear();
            isAreaNamesChanged = true;
        }
    }

    public sealed class AreaGroup : AreaGroupStrategy
    {
        private static readonly AreaMesh[] EMPTY = new AreaMesh[0];
        public AreaType areaType;

        public string areaName
        {
            get; private set;
        }

        public string key
        {
            get; private set;
        }

        /// <summary>
        /// The lower conflictIndex wins. A group with no areaType sorts last, and two typeless
        /// groups are never priority over each other because the comparison is strict.
        /// </summary>
        public int order
        {
            get
            {
                if (areaType == null)
                    return int.MaxValue;

                return areaType.conflictIndex;
            }
        }

        public bool IsPriorityThan(AreaGroup other)
        {
            return order < other.order;
        }

        public LayerGroup layerGroup { get; private set; }

        public AreaRoomGroups areaRooms { get; private set; }

        private HashSet<AreaMesh> elements = new HashSet<AreaMesh>();

        public AreaGroup(string name, string key)
        {
            areaName = name;
            this.key = key;
            allMeshes = EMPTY;
            areaRooms = new AreaRoomGroups(this);
        }

        public AreaGroup[] GetOtherAreaFromLayer()
        {
            if (layerGroup == null)
            {
                return new AreaGroup[0];
            }
            else
            {
                // Sized as one less than the layer's count, which assumes this group is itself a
                // member of layerGroup.groups.
                AreaGroup[] areas = new AreaGroup[layerGroup.groups.Count - 1];
                int i = 0;
                foreach (AreaGroup group in layerGroup.groups)
                {
                    if (group != this)
                    {
                        areas[i] = group;
                        i++;
                    }
                }
                return areas;
            }
        }

        public bool IsSameLayer(AreaGroup provokingGroup)
        {
            // False for itself, for null, and when this group has no layer.
            return provokingGroup != this
                && provokingGroup != null
                && layerGroup != null
                && provokingGroup.layerGroup == layerGroup;
        }

        /// <summary>
        /// Only unlinks this group from its previous layer. Adding it to the new layer's set is
        /// done through LayerGroup.AddGroup.
        /// </summary>
        public void AssignToLayer(LayerGroup group)
        {
            if(layerGroup != null)
            {
                layerGroup.RemoveGroup(this);
            }
            layerGroup = group;
        }

        /// <summary>
        /// Shared scratch set. It is cleared after copying, so each call starts empty.
        /// </summary>
        private static HashSet<AreaMesh> meshesInStorey = new HashSet<AreaMesh>();
        public AreaMesh[] FindAreaMeshesInStorey(Storey storey)
        {
            // Skips null meshes, meshes without an areaDependency, meshes with no storey, and
            // meshes on any other storey.
            foreach (AreaMesh element in elements)
            {
                if (element == null)
                {
                    Utils.LogError("Contains Null elements, Groups should maintain destroyed AreaMesh as removed element");
                    continue;
                }

                AreaMeshBase mesh = element.areaDependency;
                if(mesh == null)
                {
                    Utils.LogWarning("Added a Mesh with No based, How is this possible?");
                    continue;
                }

                Storey aStorey = mesh.GetStorey();
                if (aStorey == null)
                    continue;

                if (aStorey != storey)
                    continue;

                meshesInStorey.Add(element);
            }

            AreaMesh[] array = meshesInStorey.ToArray();
            meshesInStorey.Clear();
            return array;
        }

        internal bool IsSelected()
        {
            return this == MainSystem.areaGroups.selected;
        }

        internal void ChangeNameAndKey(string name, string key)
        {
            this.areaName = name;
            this.key = key;
            if (layerGroup != null && layerGroup.groups.Contains(this))
                layerGroup.AddGroup(this);   // marks the layer's name list as stale
        }

        public bool IsContain(AreaMesh mesh)
        {
            return elements.Contains(mesh);
        }

        internal void AddToGroup(AreaMesh mesh)
        {
            if (mesh == null)
                return;

            // Before adding, the mesh is taken out of any group that it reports as conflicting
            // with this one, so it ends up in at most one group of such a pair.
            AreaGroup conflictingGroup = mesh.GetConfictGroup(this);
            if (conflictingGroup != null)
            {
                conflictingGroup.RemoveFromGroup(mesh);
            }

            elements.Add(mesh);
            // Updates the mesh's side of the link too, so the mesh and the group agree on
            // membership.
            mesh.AddGroup(this);

            // allMeshes is a snapshot array, so it is rebuilt after every change to elements.
            allMeshes = elements.ToArray();
        }

        internal void RemoveFromGroup(AreaMesh mesh)
        {
            if (mesh == null)
                return;

            elements.Remove(mesh);
            mesh.RemoveGroup(this);

            allMeshes = elements.ToArray();
        }

        internal void RemoveAllMesh()
        {
            // Unlinks only the mesh side. The elements set and allMeshes are left as they are.
            foreach (AreaMesh element in allMeshes)
            {
                element.RemoveGroup(this);
            }
        }

        internal void Write(ApexFormat io)
        {
            // Writes the token with 0 followed by the name. Read consumes only the name.
            io.WriteToken(Token.AreaGroup, 0);
            io.WriteString(areaName);
        }

        internal bool IncludesMesh(AreaMesh areaMesh)
        {
            return elements.Contains(areaMesh);
        }

        public static void Read(ApexFormat io, float version)
        {
            // Files older than version 22 have no group name to read here, so no group is created.
            if (version >= 22f)
            {
                string name = io.ReadString("AreaName") ?? "";      // the stream reads "" as null
                MainSystem.areaGroups.CreateGroup(name);
            }
        }

        public Material GetMaterial()
        {
            if (areaType == null)
                return null;

            Material fill = areaType.fillMaterialRef.GetMaterial();
            if (fill == null)
                return null;

            // Sets properties on the material object that fillMaterialRef returns.
            fill.SetColor("_FGColor", areaType.lineColor);
            // The pattern size is converted from centimetres to pixels, so the scales are pattern
            // repeats across the screen. Example: a 40-pixel pattern on a 1920-wide screen gives
            // _ScaleX = 48.
            float patternLenthPixel = ScalarConversion.CentimeterToPixels(areaType.fillShading.cmSize);

            // The shader takes radians: 45 degrees becomes about 0.785.
            fill.SetFloat("_Angle", areaType.fillShading.angle.DegToRad());
            fill.SetFloat("_ScaleX", Screen.width / patternLenthPixel);
            fill.SetFloat("_ScaleY", Screen.height / patternLenthPixel);

            return fill;
        }
    }

    public sealed class HighlightedAreas
    {
        private HashSet<GameObject> highlights = new HashSet<GameObject>();
        private Transform highlightContainer;

        /// <summary>
        /// Must run before Create, because Create parents new highlights under the container set
        /// here.
        /// </summary>
        public GameObject Initialize()
        {
            GameObject highlightGameObject = new GameObject("HighlightedAreas");
            highlightContainer = highlightGameObject.transform;

            return highlightGameObject;
        }

        public GameObject Create(AreaMesh areaMesh)
        {
            if (areaMesh == null)
                return null;

            GameObject highlighted = Utils.CreateEmptyMeshObject(areaMesh.name + "[Area][Highlight]", null, highlightContainer);
            MeshFilter filter = highlighted.GetComponent<MeshFilter>();
            // Assigns sharedMesh, so the highlight draws the area's own Mesh instance rather than
            // a copy.
            filter.sharedMesh = areaMesh.mesh;

            highlights.Add(highlighted);

            return highlighted;
        }

        public void Destroy(GameObject go)
        {
            if (go == null)
                return;

            // Only objects created by this instance are destroyed. Anything else is ignored.
            if (!highlights.Contains(go))
                return;

            highlights.Remove(go);
            // Unlike Clear, this removes the object at once instead of at the end of the frame.
            UnityEngine.Object.DestroyImmediate(go);
        }

        public void Clear()
        {
            foreach (GameObject highlight in highlights)
            {
                // Object.Destroy defers the removal to the end of the frame, so the objects can
                // still exist during the rest of the current frame.
                UnityEngine.Object.Destroy(highlight);
            }

            highlights.Clear();
        }
    }
}
