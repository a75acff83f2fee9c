/*
 * Places a logo, watermark or north-point image in the preview scene and pins it to a point on the
 * screen. Create builds a textured quad under an empty holder object and keeps the holder in the
 * gameObject field. The image's place is stored only as a screen ratio (ratioPos). UpdateTransform
 * turns that ratio into a world point above the highest storey, rescales by texture size and
 * camera zoom, and applies the stored angle. TransformMeta is a separate plain holder for a ratio
 * position, scale and angle.
 */
using System;
using System.Collections.Generic;
using Walkthrough2D;
using Walkthrough2D.Preview;
using UnityEngine;
using Walkthrough2D.Sketch;

public class TransformMeta
{
    public Vector2 ratioPosition;
    public float scale;
    public float angle;

    /// <summary>
    /// Starts in the unset state that Reset defines.
    /// </summary>
    public TransformMeta()
    {
        Reset();
    }

    public TransformMeta(float angle, float scale)
    {
        Reset();
        this.angle = angle;
        this.scale = scale;
    }

    /// <summary>
    /// Used for a freshly dropped image: it sits at ratio (x, y) with no rotation and a scale of 3.
    /// </summary>
    public void SetInitialDropNote(float x, float y)
    {
        ratioPosition = new Vector2(x, y);
        angle = 0;
        scale = 3;
    }

    /// <summary>
    /// set to default values
    /// </summary>
    public void Reset()
    {
        ratioPosition = Vector3.zero;
        // -1 marks angle and scale as not yet chosen, because real values are never negative here.
        angle = -1;
        scale = -1;
    }
}
/// <summary>
/// Logo and Image reference
/// </summary>
public class ImageReference : BaseComponent
{
    public float initScale { get; private set; }
    private const float MIN_ORTHO_SIZE = 5;

    public static string FIRST_LOGO_STRING = "FirstLogo";
    public static string SECOND_LOGO_STRING = "SecondLogo";
    public static string THIRD_LOGO_STRING = "ThirdLogo";
    public static string WATERMARK_STRING = "Watermark";
    public static string NORTH_POINT_STRING = "NorthPoint";

    public static float HEIGHT_OFFSET = 1;

    public static float MAX_LOGO_PIXELSIZE = 512;

    public float scale { get; private set; }
    public float angle { get; private set; }

    private PreviewStructure previewStructure;
    /// <summary>
    /// Holds the holder object, not the quad. Position, scale, angle and SetActive all act on the
    /// holder, and the quad follows as its child.
    /// </summary>
    public GameObject gameObject;
    /// <summary>
    /// Divisor that turns texture pixels into world units, as used in UpdateScale.
    /// </summary>
    public float reduceTextureOffset = 30;
    public bool isWidgetsShown = false;
    public bool isMovable = true;

    public float textureHeight;
    public float textureWidth;
    private string imgTexture;

    private Material _sharedMaterial;
    public bool isMoving = false;
    /// <summary>
    /// The material is built once per image and cached. Later calls return it unchanged, whatever
    /// texture they pass.
    /// </summary>
    public Material GetSharedMaterial(Texture2D tex2D)
    {
        _sharedMaterial = _sharedMaterial ?? W2DUtils.CreateUIUnlitTransparentMaterial(tex2D);
        return _sharedMaterial;
    }


    public Material GetSharedMaterial(string text2DString)
    {
        // The texture is loaded on every call, but it only matters the first time, before the
        // material is cached.
        var img = Resources.Load<Texture2D>(text2DString);
        _sharedMaterial = _sharedMaterial ?? W2DUtils.CreateUIUnlitTransparentMaterial(img);
        return _sharedMaterial;
    }

    public Texture2D GetTexture2D(string text2DString)
    {
        return Resources.Load<Texture2D>(text2DString);
    }


    public Vector2 ratioPos { get; private set; }

    public Vector3 currentScreenPos
    {
        get
        {
            // An out-of-range ratio is pulled back inside the screen before it is converted.
            if (IsRatioOutOfBounds())
            {
                RecomputeRatio();
            }
            return AspectRatioHandler.RatioToScreenPosition(ratioPos);
        }
    }


    public static ImageReference Create(PreviewStructure structure, string name = "Image", string path = null, bool isFromBase64 = false)
    {
        BaseEntity entity = BaseEntity.Create();
        ImageReference component = entity.cached.imageReference = entity.AddComponent<ImageReference>();
        component.previewStructure = structure;

        GameObject gameObject = GameObject.CreatePrimitive(PrimitiveType.Quad);
        GameObject core = new GameObject(name);

        gameObject.layer = UnityLayer.Preview;
        core.layer = UnityLayer.Preview;

        MeshRenderer renderer = gameObject.GetComponent<MeshRenderer>();

        Texture2D texture;
        if (isFromBase64)
        {
            texture = component.GetJPG(path);
            renderer.sharedMaterial = component.GetSharedMaterial(texture);
        }
        else
        {
            texture = component.GetTexture2D(path);
            renderer.sharedMaterial = component.GetSharedMaterial(texture);
        }

        entity.cached.visible = entity.AddComponent<VisibleComponent>();
        entity.cached.visible.SetVisible(renderer);
        entity.core.SetCore(core);

        core.transform.SetParent(structure.globalHolder.transform);
        gameObject.transform.SetParent(core.transform);
        gameObject.name = name;
        gameObject.transform.localScale = new Vector3(1, 1, 1);
        gameObject.transform.rotation = Quaternion.Euler(90, 0, 0);
        component.gameObject = core;

        // CreatePrimitive adds a collider, so removing it keeps the quad out of physics raycasts.
        UnityEngine.Object.Destroy(gameObject.GetComponent<Collider>());
        // A failed base64 decode gives a null texture, so both sizes become 0 and UpdateScale then
        // gives zero width and length.
        component.textureWidth = texture != null ? texture.width : 0;
        component.textureHeight = texture != null ? texture.height : 0;


        return component;

    }

    internal void SetPosition(Vector3 pos)
    {
        gameObject.transform.position = pos;
    }

    /// <summary>
    /// Applies the scale now and keeps it as initScale, so UpdateScale() can reapply it after the
    /// camera zooms.
    /// </summary>
    internal void SetScale(float scale = MIN_ORTHO_SIZE)
    {
        UpdateScale(scale);
        initScale = scale;
    }

    internal void UpdateScale()
    {
        if (gameObject.transform == null)
        {
            return;
        }
        UpdateScale(initScale);
    }

    /// <summary>
    /// Records the scale without touching the transform; it takes effect on the next
    /// UpdateTransform.
    /// </summary>
    internal void SetInitialScale(float scale)
    {
        initScale = scale;
        this.scale = scale;
    }

    /// <summary>
    /// Simplified, width = (textureWidth / reduceTextureOffset / scale) * orthoSize / 5, and length
    /// is the same using textureHeight. Example: width 300, offset 30, scale 5 and orthographic
    /// size 10 give 300/30/5 = 2, then 2 * 10/5 = 4. Size grows linearly with the orthographic
    /// size, so the image keeps its size on screen as the camera zooms. Scale must not be zero,
    /// since it is a divisor.
    /// </summary>
    private void UpdateScale(float scale)
    {
        if (gameObject.transform == null)
        {
            return;
        }

        // Multiple
        float modifiedScaleWidth = ((textureWidth / reduceTextureOffset) / scale / MIN_ORTHO_SIZE);
        float modifiedScaleHeight = ((scale / MIN_ORTHO_SIZE));
        float modifiedScaleLength = (textureHeight / reduceTextureOffset / scale / MIN_ORTHO_SIZE);

        // Offset
        float offset = previewStructure.camera.unityCamera.orthographicSize - MIN_ORTHO_SIZE;
        // x follows the texture width, and z follows the texture height, because the quad child is
        // turned 90 degrees about x. y is the axis normal to the flat quad.
        var width = (textureWidth / reduceTextureOffset / scale) + (modifiedScaleWidth * offset);
        var height = scale + (modifiedScaleHeight * offset);
        var length = (textureHeight / reduceTextureOffset / scale) + (modifiedScaleLength * offset);

        gameObject.transform.localScale = new Vector3(width, height, length);
        this.scale = scale;
    }

    /// <summary>
    /// Sets the scale directly and leaves this.scale unchanged; the next UpdateTransform overwrites
    /// it.
    /// </summary>
    public void SetScale(float x, float y, float z)
    {
        gameObject.transform.localScale = new Vector3(x, y, z);
    }

    public void SetAngle(float angle)
    {
        this.angle = angle;
    }

    /// <summary>
    /// Changes only the alpha of this image's cached material. It needs Create to have built that
    /// material first.
    /// </summary>
    public void SetTransparency(float val)
    {
        var color = _sharedMaterial.color;
        _sharedMaterial.color = new Color(color.r, color.g, color.b, val);
    }

    internal Texture2D GetJPG(string base64string)
    {
        try
        {
            // Strips everything up to the first comma, such as a data-URI header. With no comma,
            // IndexOf gives -1, so nothing is removed.
            base64string = base64string.Remove(0, base64string.IndexOf(',') + 1);
            Texture2D Tex2D = new Texture2D(1, 1);
            Tex2D.LoadImage(Convert.FromBase64String(base64string));
            Tex2D.Apply();
            return Tex2D;
        }
        catch (Exception e)
        {
            Debug.LogError(
                "Error in converting base64 string to an image. Error: " + e
            );
        }
        return null;
    }

    public void SetActive(bool isActive)
    {
        gameObject.SetActive(isActive);
    }

    /// <summary>
    /// Only the ratio is stored; the object moves on the next UpdateTransform.
    /// </summary>
    public void SetScreenPosition(Vector3 screenPos)
    {
        ratioPos = AspectRatioHandler.ScreenPositionToRatio(screenPos);
    }

    public void SetRatioPosition(Vector2 ratioPos)
    {
        this.ratioPos = ratioPos;
    }

    public Bounds GetImageBounds()
    {
        var bounds = Utils.GetTotalBounds(gameObject.transform);

        return bounds;
    }

    /// <summary>
    /// called when set active true or when preview is regenerated
    /// </summary>
    public void UpdateTransform()
    {

        Vector3 screenToWorldPoint = previewStructure.camera.unityCamera.ScreenToWorldPoint(currentScreenPos);
        // The image is lifted above the highest storey, so it sits over the building.
        screenToWorldPoint.y = HEIGHT_OFFSET + Storey.highest.transform.position.y * StoreyReference.STOREY_POSY_MULTIPLIER;
        SetPosition(screenToWorldPoint);
        UpdateScale();
        UpdateAngle();
    }

    /// <summary>
    /// Keeps the holder's x rotation and sets y to the stored angle, which turns the image in the
    /// ground plane.
    /// </summary>
    private void UpdateAngle()
    {
        if (gameObject.transform == null)
        {
            return;
        }

        gameObject.transform.localEulerAngles = new Vector3(gameObject.transform.localEulerAngles.x, angle, 0);
    }

    /// <summary>
    /// Out-of-range coordinates jump to 0.9 or 0.1, not to the edge. For example, (1.3, 0.5)
    /// becomes (0.9, 0.5), and (-0.2, 1.4) becomes (0.1, 0.9).
    /// </summary>
    public void RecomputeRatio()
    {
        if (ratioPos.x > 1) ratioPos = new Vector2(.9f, ratioPos.y);
        if (ratioPos.x < 0) ratioPos = new Vector2(.1f, ratioPos.y);
        if (ratioPos.y > 1) ratioPos = new Vector2(ratioPos.x, .9f);
        if (ratioPos.y < 0) ratioPos = new Vector2(ratioPos.x, .1f);
    }

    public bool IsRatioOutOfBounds()
    {
        return (ratioPos.x > 1 || ratioPos.x < 0 || ratioPos.y > 1 || ratioPos.y < 0);
    }


}
