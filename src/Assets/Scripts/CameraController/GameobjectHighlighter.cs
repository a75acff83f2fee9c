/*
 * Turns a highlight on or off for one game object's geometry. Execute finds the geometry through
 * CameraController and, if no color was given, picks the snap color or the normal highlight color.
 * Objects, doors, windows, empty openings and wall rims get an outline through ShaderHighlight.
 * Everything else gets its emission changed on a copied shared-material reference, which is then
 * reapplied, with the renderer's own material used as a fallback.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Rendering;

public sealed class GameobjectHighlighter
{
    public Color highlightColor => CameraController.self.highlightColor;
    public Color highlightSnapColor => CameraController.self.highlightSnapColor;
    public float highlightEmissionScale => CameraController.self.highlightEmissionScale;

    public GameObject obj { get; private set; }
    public bool highlight { get; private set; }
    public Material material { get; private set; }
    public Color color { get; private set; }
    public bool filled { get; private set; }

    /// <summary>
    /// The default new Color() equals Color.clear, so leaving out _color makes Execute choose the
    /// color itself.
    /// </summary>
    public GameobjectHighlighter(GameObject _obj, bool _highlight, Material _material = null, Color _color = new Color(), bool _filled = true)
    {
        obj = _obj;
        highlight = _highlight;
        material = _material;
        color = _color;
        filled = _filled;
    }

    public void Execute()
    {
        GameObject geomObj = CameraController.GetGeometryObject(obj);
        if (geomObj == null)
        {
            return;
        }

        // Color.clear marks "no color chosen". The chosen color is stored back into the property,
        // so a later Execute on this instance reuses it.
        if (color == Color.clear)
        {
            ObjectInfo info = obj.GetComponent<ObjectInfo>();
            if (info != null && info.snappedWall != null)
            {
                color = highlightSnapColor;
            }
            else
            {
                color = highlightColor;
            }
        }

        // use the outline shader
        if (CameraController.IsObject(obj) || obj.CompareTag("Door") || obj.CompareTag("Window") || obj.CompareTag("EmptyOpening") || obj.CompareTag("WallRim"))
        {
            ShaderHighlight change = new ShaderHighlight(geomObj, highlight, color, filled);
            change.Execute();
        }
        else // other use the emission
        {
            // Turning the highlight off sets the emission to black. Turning it on scales the
            // color, so with a scale of 2 an (0.5, 0.5, 0, 1) color gives (1, 1, 0, 2).
            Color targetColor = highlight ? color * highlightEmissionScale : Color.black;

            // test with sharedmaterial and fetch if sharedmaterial is null
            MaterialReference changeSharedMat = CameraController.CopyMaterialReference(geomObj, ApplyType.NONE);
            // A null reference means the geometry does not use shared materials, so the per-object
            // material is edited directly below.
            if (changeSharedMat != null)
            {
                changeSharedMat.SetEmission(targetColor);
                CameraController.ApplyMaterialReference(geomObj, changeSharedMat);
            }
            else
            {
                Utils.LogError("WARNING: GameobjectHighlighter.Execute() highlighting object not using shared materials: " + obj.name + ", geomObj " + geomObj.name);

                // The material is cached in the property, so repeated calls reuse it. In Unity,
                // reading renderer.material gives that renderer its own material instance.
                if (material == null)
                {
                    Renderer renderer = geomObj.GetComponent<Renderer>();
                    if (renderer != null)
                    {
                        material = renderer.material;
                    }
                }

                Utils.SetEmission(material, targetColor);
            }
        }
    }
}
