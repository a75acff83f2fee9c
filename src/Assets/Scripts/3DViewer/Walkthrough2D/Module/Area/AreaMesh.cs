/*
 * Component that keeps a generated flat mesh for one scene object, its measured area, and the set
 * of AreaGroup objects it belongs to. Settings are chained through SetMaterial, SetDependency and
 * SetSceneElement, each returning this. GenerateMesh needs SetDependency to have run, because it
 * asks that AreaMeshBase for the new mesh. Group membership is kept on both sides: AddGroup and
 * RemoveGroup hand the change to the AreaGroup unless the group already agrees, and only then edit
 * the local sets. Membership is serialized as IDs from MainSystem.areaGroups, and OnDestroy frees
 * the mesh and unregisters from every group.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    /// <summary>
    /// AreaMesh is only created by system reflexively when AreaMesh is missing.
    /// </summary>
    public class AreaMesh : MonoBehaviour
    {
        [SerializeField] private Mesh _mesh;
        public Mesh mesh => _mesh;
        public float metricArea { get; private set; }

        public Material highlightMaterial { get; private set; }
        public AreaMeshBase areaDependency { get; private set; }
        public SceneElement sceneElement { get; private set; }

        public AreaGroup[] groups => assignedGroup.ToArray();
        public bool hasGroup => assignedGroup.Count > 0;

        /// <summary>
        /// Groups this mesh belongs to; groups, hasGroup, the lookups and GetGroupIDs all read from
        /// this set, whose iteration order is not defined.
        /// </summary>
        private HashSet<AreaGroup> assignedGroup = new HashSet<AreaGroup>();
        /// <summary>
        /// Groups this mesh was marked explicit for; SetAsExplicitGroup only adds groups already in
        /// assignedGroup, and RemoveGroup drops a group from both sets together.
        /// </summary>
        private HashSet<AreaGroup> explicitSelection = new HashSet<AreaGroup>();

        private AreaGroup[] deactivatedGroup;

        /// <summary>
        /// Joins this mesh to every group of the other mesh through each group's AddToGroup; the
        /// other mesh's own membership is not touched here.
        /// </summary>
        public void InheritGroups(AreaMesh from)
        {
            foreach (AreaGroup group in from.assignedGroup)
            {
                group.AddToGroup(this);
            }
        }

        public bool IsContainedInGroup(AreaGroup group)
        {
            if (group == null)
                return false;

            return assignedGroup.Contains(group);
        }

        /// <summary>
        /// Returns the first assigned group on the same layer as provokingGroup, or null; with
        /// several matches, which one is returned depends on set order.
        /// </summary>
        public AreaGroup GetConfictGroup(AreaGroup provokingGroup)
        {
            foreach (AreaGroup group in assignedGroup)
            {
                if (group.IsSameLayer(provokingGroup))
                    return group;
            }

            return null;
        }

        /// <summary>
        /// Returns the AreaMesh already on the object and adds one only when none exists, so
        /// repeated calls never stack components; a null object gives null.
        /// </summary>
        public static AreaMesh AddOrGet(GameObject go)
        {
            if (go == null)
                return null;

            AreaMesh areaMesh = go.GetComponent<AreaMesh>();
            if (areaMesh == null)
                areaMesh = go.AddComponent<AreaMesh>();

            return areaMesh;
        }

        /// <summary>
        /// Label for logs: the BaseObject's desc when one is on the same object, otherwise the
        /// object's hierarchy path from Utils.GetObjectPath.
        /// </summary>
        public string description
        {
            get
            {
                if (gameObject == null)
                    return "(AreaMesh)null";

                BaseObject baseObject = GetComponent<BaseObject>();
                if (baseObject == null)
                {
                    return Utils.GetObjectPath(gameObject, false);
                }
                
                return baseObject.desc;
            }
        }

        public AreaMesh SetMaterial(Material material)
        {
            highlightMaterial = material;
            return this;
        }

        public AreaMesh SetDependency(AreaMeshBase areaDependency)
        {
            this.areaDependency = areaDependency;
            return this;
        }

        public AreaMesh SetSceneElement(SceneElement element)
        {
            sceneElement = element;
            return this;
        }

        /// <summary>
        /// Returns true and logs an error under elementName when SetDependency was never given a
        /// mesh creator, which GenerateMesh needs.
        /// </summary>
        public bool HasMissingMeshDependency(string elementName)
        {
            if (areaDependency == null)
            {
                Utils.LogError(elementName + "- AreaMesh has no mesh creator");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Succeeds only for a scene element flagged as a room and returns its floor; otherwise
        /// room stays null.
        /// </summary>
        public bool TryGetRoom(out ArchRoom room)
        {
            room = null;
            if (sceneElement != null && sceneElement.IsRoom)
            {
                room = sceneElement.floor;
                return true;
            }
            return false;
        }

        /// <summary>
        /// If the group already lists this mesh, only the local set is updated; otherwise the
        /// request goes to group.AddToGroup so the group's side changes first.
        /// </summary>
        public void AddGroup(AreaGroup group)
        {
            if (group.IsContain(this))
            {
                assignedGroup.Add(group);
                return;
            }
            group.AddToGroup(this);
        }

        public bool IsExplicitInGroup(AreaGroup group)
        {
            return IsContainedInGroup(group) && explicitSelection.Contains(group);
        }

        /// <summary>
        /// Marking needs prior membership; for a group not in assignedGroup it only logs an error
        /// and changes nothing.
        /// </summary>
        public void SetAsExplicitGroup(AreaGroup group)
        {
            if (IsContainedInGroup(group))
            {
                explicitSelection.Add(group);
                return;
            }

            Utils.LogError("Assigning as Explicit, without being added to group, Use AddGroup() first");
        }

        /// <summary>
        /// Mirror of AddGroup: a group that still lists this mesh is asked to remove it, and only a
        /// group that no longer lists it is dropped from both local sets.
        /// </summary>
        public void RemoveGroup(AreaGroup group)
        {
            if (group.IsContain(this))
            {
                group.RemoveFromGroup(this);
            }
            else
            {
                assignedGroup.Remove(group);
                explicitSelection.Remove(group);
            }
        }

        /// <summary>
        /// Works on a snapshot from groups, so the loop is unaffected by set changes made during
        /// RemoveFromGroup, and returns the groups held before the call.
        /// </summary>
        public AreaGroup[] RemoveAllAssignedGroups()
        {
            AreaGroup[] copy = groups;
            foreach (AreaGroup group in copy)
            {
                group.RemoveFromGroup(this);
            }

            return copy;
        }

        /// <summary>
        /// Destroys the previous mesh, builds a new one from the dependency, and stores that mesh's
        /// flat area in metricArea.
        /// </summary>
        public void GenerateMesh()
        {
            ClearMesh();
            this._mesh = areaDependency.CreateMesh();
            metricArea = _mesh.GetFlatMeshArea();
        }

        public void ClearMesh()
        {
            if (this._mesh != null)
            {
                Destroy(this._mesh);
            }

            this._mesh = null;
        }

        public bool hasViewableMesh
        {
            get
            {
                return mesh != null && mesh.HasValidPolygon();
            }
        }

        /// <summary>
        /// First assigned group that is both selected and has an area type, or null.
        /// </summary>
        public AreaGroup GetSelectedGroup()
        {
            foreach (AreaGroup group in assignedGroup)
            {
                if (group.IsSelected() && group.areaType != null)
                {
                    return group;
                }
            }

            return null;
        }

        /// <summary>
        /// A null mesh still writes a null array, so ReadGroupIDs reads exactly one entry per call
        /// either way.
        /// </summary>
        public static void WriteGroupIDs(ApexFormat io, AreaMesh mesh)
        {
            if (mesh != null)
            {
                io.WriteIntArray(mesh.GetGroupIDs());
            }
            else
            {
                io.WriteIntArray(null);
            }
        }

        public static int[] ReadGroupIDs(ApexFormat io)
        {
            return io.ReadIntArray();
        }

        /// <summary>
        /// Maps each group to its ID in MainSystem.areaGroups; groups with a negative ID are
        /// skipped, so the array can be shorter than groups.
        /// </summary>
        public int[] GetGroupIDs()
        {
            List<int> ids = new List<int>();
            foreach (AreaGroup group in assignedGroup)
            {
                int id = MainSystem.areaGroups.GetID(group);
                if (id >= 0)
                    ids.Add(id);
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Loops over a copy of the set because removing this mesh from MainSystem.areaGroups may
        /// change membership during the loop.
        /// </summary>
        private void OnDestroy()
        {
            ClearMesh();
            foreach (AreaGroup group in assignedGroup.ToArray())
            {
                MainSystem.areaGroups.RemoveAreaMesh(this, group);
            }
        }
    }
}
