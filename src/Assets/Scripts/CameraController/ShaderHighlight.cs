/*
 * Adds or removes an outline on an object and its child parts by attaching a pooled holder child
 * tagged Highlight. Execute starts at the target, and RecursiveHighlight walks down through
 * children whose tags mark them as parts. When highlighting, a new holder gets a merged copy of
 * the object's submeshes, queued on SceneHighlighter, and UpdateRenderer sets its material. When
 * unhighlighting, the holder's meshes are destroyed and it goes back to the pool.
 */
using UnityEngine;
using UnityEngine.UI;

public sealed class ShaderHighlight
{
    GameObject targetObj;
    private bool highlight;
    private Color color;
    private bool filled;

    public ShaderHighlight(GameObject _target, bool _highlight, Color _color, bool _filled)
    {
        targetObj = _target;
        highlight = _highlight;
        color = _color;
        filled = _filled;
    }

    // apply shader
    public void Execute()
    {
        if (targetObj == null)
        {
            return;
        }
        RecursiveHighlight(targetObj);
    }

    private void RecursiveHighlight(GameObject obj)
    {
        GameObject highlightHolder = Utils.FindChildWithTag(obj, "Highlight");

        // Only a newly created holder is set up: an existing one leaves highlightMesh null, so its
        // material and color stay as they were.
        if (highlight)
        {
            Mesh highlightMesh = null;
            if (highlightHolder == null)
            {
                if (obj.GetComponent<MeshRenderer>() != null)
                {
                    highlightHolder = CameraController.sceneHighlighter.shaderHighlightPool.Create();
                    // Passing false keeps the holder's own local position and rotation under the
                    // new parent instead of its world pose.
                    highlightHolder.transform.SetParent(obj.transform, false);
                    highlightMesh = Utils.MergeAllSubmeshes(obj, true);
                    CameraController.sceneHighlighter.AddShaderHighlightUpdate(highlightHolder, highlightMesh, Utils.GetObjectMaterialList(highlightHolder, false).ToArray());
                }
                else
                {
                    /// for objects with no mesh like windows or doors
                    highlightMesh = Utils.GetObjectMesh(obj);
                }
            }

            // Without a MeshRenderer no holder is created, so such an object gets no outline of
            // its own here, though its part children are still visited below.
            if (highlightMesh != null && highlightHolder != null)
            {
                UpdateRenderer(highlightHolder);
            }
        } 
        else if (highlightHolder != null)
        {
            Utils.DestroyMeshes(highlightHolder, false);
            CameraController.sceneHighlighter.shaderHighlightPool.Destroy(highlightHolder);
        }

        // Recursion follows only children with the listed part tags, which leaves out the holder
        // itself, since it is tagged Highlight.
        foreach (Transform child in obj.transform)
        {
            GameObject childObj = child.gameObject;
            if (IsObjectMultiHighlight(childObj))
            {
                RecursiveHighlight(childObj);
            }
        }
    }

    private void UpdateRenderer(GameObject gameObject)
    {
        Renderer rend = gameObject.GetComponent<Renderer>();
        if (rend != null)
        {
            if (filled)
            {
                rend.sharedMaterial = CameraController.self.filledHighlightMaterial;
            }
            else
            {
                rend.sharedMaterial = CameraController.self.hollowHighlightMaterial;
            }

            // Color goes through a property block, so it is set per renderer, while _Outline is
            // written to the shared material and so applies to every renderer using it. Example:
            // highlightOutline 2 with a scaleFactor of 1.5 gives a thickness of 3.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            rend.GetPropertyBlock(block);
            block.SetColor("_OutlineColor", color);
            rend.SetPropertyBlock(block);
            float outlineThickness = CameraController.self.highlightOutline;
            CanvasScaler scaler = CameraController.self.newCanvas.GetComponent<CanvasScaler>();
            if (scaler != null)
            {
                outlineThickness *= scaler.scaleFactor;
            }
            rend.sharedMaterial.SetFloat("_Outline", outlineThickness);
        }
    }

    private static bool IsObjectMultiHighlight(GameObject childObj)
    {
        return childObj.CompareTag("Untagged") || childObj.CompareTag("Door") || childObj.CompareTag("Window") || childObj.CompareTag("WallRim") || childObj.CompareTag("StairPart") || childObj.CompareTag("BenchPart");
    }
}
