/*
 * Tracks which scene objects carry a highlight outline and drives adding and removing it. Objects
 * are staged in three lists: AddHighlightedObject and ClearHighlightedObjects only edit these
 * lists. UpdateHighlightedObjects then removes the highlights queued for removal before applying
 * the queued ones. Highlight hands each request to a GameobjectHighlighter and does nothing in 2D
 * mode. ShaderHighlight builds outline meshes and queues them through AddShaderHighlightUpdate;
 * LateUpdate swaps them onto pooled holder objects once per frame and trims the pool. Selection
 * state is read through CameraController.self rather than kept here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;

public class SceneHighlighter : MonoBehaviour
{
    #region Optimize Outline
    /// <summary>
    /// Pending outline mesh swaps; filled during the frame and fully drained in LateUpdate.
    /// </summary>
    private Queue<ShaderHighlightUpdate> outlineUpdate = new Queue<ShaderHighlightUpdate>();

    /// <summary>
    /// One deferred outline change: a merged mesh to put on a holder object, plus materials that
    /// are destroyed if the swap is abandoned.
    /// </summary>
    private class ShaderHighlightUpdate
    {
        internal Mesh mesh;
        MeshRenderer renderer;
        GameObject target;
        internal Material[] materials;

        void SetTargetVisibility(bool isVisible)
        {
            renderer.enabled = isVisible;
        }

        /// <summary>
        /// Setting the target hides its MeshRenderer right away, so the holder stays invisible
        /// until Update shows it with the finished mesh.
        /// </summary>
        internal GameObject _target
        {
            set
            {
                target = value;
                renderer = target.GetComponent<MeshRenderer>();
                SetTargetVisibility(false);
            }
        }

        internal void Update()
        {
            // Unity's null check is also true for destroyed objects, so a target or mesh destroyed
            // before LateUpdate leads here and the pending pieces are freed instead of applied.
            if (mesh == null || target == null)
            {
                if (mesh != null)
                {
                    Utils.DestroyMesh(mesh);
                }

                if (target != null)
                {
                    Utils.DestroyMeshes(target, false);
                }

                DestroyAllMaterials();
            }
            else if (!target.activeInHierarchy || !target.activeSelf)
            {
                if (mesh != null)
                {
                    Utils.DestroyMesh(mesh);
                }
                
                if (target != null)
                {
                    Utils.DestroyMeshes(target, false);
                }
                
                DestroyAllMaterials();
            }
            else
            {
                // The target's current mesh is destroyed before the new one is set; the mesh is
                // then named after the target and the renderer shown.
                Utils.DestroyMesh(Utils.GetObjectMesh(target));
                mesh.name = target.name;
                Utils.SetObjectMesh(target, mesh);
                SetTargetVisibility(true);
            }
         
        }

        private void DestroyAllMaterials()
        {
            if (materials == null)
            {
                return;
            }

            int length = materials.Length;
            for (int i = 0; i < length; i++)
            {
                Destroy(materials[i]);
            }
        }
    }
    #endregion

    /// <summary>
    /// Shorthands for state held on CameraController.self, read again on every access.
    /// </summary>
    private CameraController cc => CameraController.self;
    private ApplyTo mApplyTo => cc.mApplyTo;
    private GameObject selectedObj => cc.selectedObj;
    private List<GameObject> selectedObjs => cc.selectedObjs;

    /// <summary>
    /// Objects that should show a highlight now; the two lists below hold changes not yet applied
    /// to the scene.
    /// </summary>
    private List<GameObject> mHighlightedObjs = new List<GameObject>();
    public List<GameObject> highlightedObjs
    {
        get { return mHighlightedObjs; }
    }

    private List<GameObject> mObjsToHighlight = new List<GameObject>();
    public List<GameObject> objsToHighlight
    {
        get { return mObjsToHighlight; }
    }

    private List<GameObject> mObjsToUnhighlight = new List<GameObject>();
    public List<GameObject> objsToUnhighlight
    {
        get { return mObjsToUnhighlight; }
    }

    public GameObjectSimPool shaderHighlightPool { get; private set; }

    /// <summary>
    /// The pool's callbacks instantiate the highlight prefab, destroy the meshes in a pooled
    /// object's hierarchy, and move an object back to the origin with no rotation.
    /// </summary>
    private void Awake()
    {
        shaderHighlightPool = new GameObjectSimPool(
            () => Instantiate(CameraController.self.prefabHighlight),
            go => { Utils.DestroyHierarchyObjectMeshes(go); },
            go => { go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity); },
            "HighlightPool");
    }

    #region Highlight

    /// <summary>
    /// Brings one object's outline in line with current state, defaulting to the touched object;
    /// widgets never get one. Out-of-bounds objects get a red outline and selected ones the default
    /// outline. Everything else loses its outline, as does any object while the resize panel is
    /// open. When geometryChanged is true, the existing highlight is removed before being applied
    /// again.
    /// </summary>
    public void UpdateHighlight(GameObject obj = null, bool geometryChanged = false)
    {
        if (obj == null)
        {
            obj = cc.touchingObj;
            if (obj == null)
            {
                return;
            }
        }

        if (CameraController.IsObjectWidget(obj))
        {
            return;
        }

        // objects out of bounds are highlighted in red
        if (cc.isObjectOutOfBounds)
        {
            if (geometryChanged)
            {
                RemoveHighlight(obj);
            }
            Highlight(obj, true, null, Color.red);
        }
        else
        {
            // These are the highlighted / selected Objects
            if ((obj != selectedObj && !selectedObjs.Contains(obj)) || SelectionMenuDelegate3D.Instance.IsResizePanelOpen())
            {
                RemoveHighlight(obj);
            }
            else
            {
                if (geometryChanged)
                {
                    RemoveHighlight(obj);
                }

                ApplyHighlight(obj);
            }
        }
    }

    /// <summary>
    /// Finds similar objects in applyTo context and turn them into highlighted objects
    /// </summary>
    public void HighlightSimilarObjects(bool updateHandlers = true, SelectElementViewHandler forceViewHandler = null)
    {
        // remove highlighted and shaded objects
        ClearHighlightedObjects();

        // Outside multi-select mode, the previous selection is replaced by the similar objects
        // found below rather than added to.
        if (!CameraController.self.multiSelectMode)
        {
            CameraController.self.selectedObjs.Clear();
        }

        if (updateHandlers)
        {
            UpdateCurrentViewHandler(forceViewHandler);
        }

        HighlightSelectedSimilarObjects(mApplyTo);

        // Applies the removals staged by ClearHighlightedObjects and the additions staged above in
        // one pass.
        UpdateHighlightedObjects();
    }

    public void UpdateCurrentViewHandler(SelectElementViewHandler forcedViewHandler = null)
    {
        if (SelectionMenuDelegate3D.Instance != null && selectedObj != null)
        {
            SelectionMenuDelegate3D.Instance.UpdateCurrentGroupAndViewHandlers(selectedObj, forcedViewHandler);
        }
    }

    private void HighlightSelectedSimilarObjects(ApplyTo applyTo)
    {
        FindSimilarGameobject _find = new FindSimilarGameobject();
        List<GameObject> allObjs = _find.Find(applyTo);

        foreach (GameObject obj in allObjs)
        {
            HighlightRelatedObjects(obj);
        }
    }

    public bool IsObjectHighlighted(GameObject obj)
    {
        if (obj == null)
        {
            return false;
        }

        // The outline lives in a descendant tagged Highlight under the geometry object, so its
        // presence is the highlight state; null input returns false.
        return Utils.FindDescendantWithTag(CameraController.GetGeometryObject(obj).transform, "Highlight") != null;
    }

    public void Highlight(GameObject obj, bool highlight, Material material = null, Color color = new Color(), bool filled = true)
    {
        if (CameraController.self.is2DMode)
        {
            return;
        }

        if (highlight)
        {
            // workaround: remove highlight outline first
            var highlighter = new GameobjectHighlighter(obj, false, material, color, filled);
            highlighter.Execute();
        }

        GameobjectHighlighter newHighlighter = new GameobjectHighlighter(obj, highlight, material, color, filled);
        newHighlighter.Execute();
    }

    /// <summary>
    /// queues all highlighted objects for removal of their highlight
    /// </summary>
    public void ClearHighlightedObjects()
    {
        // Each highlighted object is staged for unhighlighting once; null or destroyed entries are
        // skipped, and entries already staged are not added twice.
        for (int i = 0; i < mHighlightedObjs.Count; i++)
        {
            GameObject obj = mHighlightedObjs[i];

            if (obj == null)
            {
                continue;
            }

            if (mObjsToUnhighlight.Contains(obj))
            {
                continue;
            }

            mObjsToUnhighlight.Add(obj);
        }

        // Pending additions are dropped; they are also in the highlighted list, so the loop above
        // just staged them for removal instead.
        mObjsToHighlight.Clear();
        mHighlightedObjs.Clear();
    }

    /// <summary>
    /// An object still staged for removal keeps its outline: it leaves the removal list and is
    /// marked highlighted without being queued again. Example: obj is highlighted,
    /// ClearHighlightedObjects moves it to objsToUnhighlight, then AddHighlightedObject(obj) takes
    /// it back out, and the next UpdateHighlightedObjects leaves its outline alone. Adding an
    /// object that is already highlighted changes nothing.
    /// </summary>
    public void AddHighlightedObject(GameObject obj)
    {
        bool isInObjToUnhighlight = mObjsToUnhighlight.Contains(obj);
        if (isInObjToUnhighlight)
        {
            mObjsToUnhighlight.Remove(obj);
        }

        if (!mHighlightedObjs.Contains(obj))
        {
            if (!isInObjToUnhighlight)
            {
                mObjsToHighlight.Add(obj);
            }
            mHighlightedObjs.Add(obj);
        }
    }

    public void UpdateHighlightedObjects()
    {
        // Removal runs first, so an object found in both lists ends up highlighted.
        RemoveHighlightedObjects();
        ApplyHighlightedObjects();
    }

    public void RemoveHighlightedObjects()
    {
        for (int i = 0; i < mObjsToUnhighlight.Count; i++)
        {
            RemoveHighlight(mObjsToUnhighlight[i]);
        }
        mObjsToUnhighlight.Clear();
    }

    public void ApplyHighlightedObjects()
    {
        for (int i = 0; i < mObjsToHighlight.Count; i++)
        {
            ApplyHighlight(mObjsToHighlight[i]);
        }
        mObjsToHighlight.Clear();
    }

    /// <summary>
    /// Add obj to our lists for highlighting and to the selected objects
    /// </summary>
    private void HighlightRelatedObjects(GameObject obj)
    {
        // Adds the object to the highlight staging and to the controller's selection together,
        // keeping the two in step.
        AddHighlightedObject(obj);
        cc.AddSelectedObjects(obj);
    }

    public void RemoveHighlight(GameObject obj)
    {
        Highlight(obj, false);
    }

    private void ApplyHighlight(GameObject obj)
    {
        Highlight(obj, true);
    }
    #endregion

    /// <summary>
    /// Writes the counts and descriptions of the selection and of the three highlight lists to the
    /// log.
    /// </summary>
    public void LogHighlightObjects()
    {
        Utils.Log("There are " + selectedObjs.Count + " selected objects");
        foreach (GameObject obj in selectedObjs)
        {
            Utils.Log(" " + BaseObject.GetDesc(obj));
        }

        Utils.Log("There are " + highlightedObjs.Count + " highlighted objects");
        foreach (GameObject obj in highlightedObjs)
        {
            Utils.Log(" " + BaseObject.GetDesc(obj));
        }

        Utils.Log("There are " + objsToHighlight.Count + " objects to highlight");
        foreach (GameObject obj in objsToHighlight)
        {
            Utils.Log(" " + BaseObject.GetDesc(obj));
        }

        Utils.Log("There are " + objsToUnhighlight.Count + " objects to unhighlight");
        foreach (GameObject obj in objsToUnhighlight)
        {
            Utils.Log(" " + BaseObject.GetDesc(obj));
        }
    }

    /// <summary>
    /// Staged additions also receive the material, since they are already in highlightedObjs.
    /// </summary>
    public void ApplyMaterialOnHighlightedObjs(Material material, ApplyData data)
    {
        foreach (GameObject obj in highlightedObjs)
        {
            cc.ApplyMaterial(obj, material, data);
        }
    }
    #region Optimize Outline
    /// <summary>
    /// The update is queued, not applied: the mesh and materials take effect in this component's
    /// next LateUpdate.
    /// </summary>
    public void AddShaderHighlightUpdate(GameObject target, Mesh mesh, params Material[] materials)
    {
        var highlightUpdate = new ShaderHighlightUpdate();
        highlightUpdate.mesh = mesh;
        highlightUpdate._target = target;
        highlightUpdate.materials = materials;
        outlineUpdate.Enqueue(highlightUpdate);
    }
    
    /// <summary>
    /// Upper bound on idle pooled holders before LateUpdate starts discarding them.
    /// </summary>
    private const int MAX_POOL_COUNT = 10;
    private void LateUpdate()
    {
        // The whole queue is drained each frame, so no update carries over to the next.
        while (outlineUpdate.Count > 0)
        {
            outlineUpdate.Dequeue().Update();
        }

        // At most one surplus holder is taken and destroyed per frame, with its meshes destroyed
        // first.
        if (shaderHighlightPool.InactiveCount > MAX_POOL_COUNT)
        {
            GameObject highlightobj = shaderHighlightPool.Create();
            Utils.DestroyMeshes(highlightobj, false);
            Destroy(highlightobj);
        }
    }
    #endregion Optimize Outline
}
