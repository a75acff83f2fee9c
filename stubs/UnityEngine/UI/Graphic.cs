// Stand-in for UnityEngine.UI's graphics (Unity is not here): Graphic, MaskableGraphic, Text, Image, RawImage,
// Mask, RectMask2D and GraphicRaycaster. Nothing is drawn: graphics hold their values, Text measures with a
// fixed-width metric (0.6 x fontSize per character, fontSize x lineSpacing per line), and GraphicRaycaster
// hit-tests the pointer against the canvas's graphics' rectangles, front-most first.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material s_DefaultUI;

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        private RectTransform m_RectTransform;

        public static Material defaultGraphicMaterial
        {
            get { return s_DefaultUI ?? (s_DefaultUI = new Material(Shader.Find("UI/Default"))); }
        }

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        public RectTransform rectTransform
        {
            get { return m_RectTransform ?? (m_RectTransform = GetComponent<RectTransform>()); }
        }

        // The nearest enabled Canvas above (or on) this object.
        public Canvas canvas
        {
            get
            {
                foreach (Canvas c in GetComponentsInParent<Canvas>())
                    if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set { m_Material = value; }
        }

        // Unity asks every raycast filter from here up (CanvasGroup.blocksRaycasts, Mask, RectMask2D), stopping
        // above a canvas that overrides sorting and at a CanvasGroup that ignores its parents' groups.
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                Canvas c = t.GetComponent<Canvas>();
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !ignoreParentGroups)
                {
                    if (group.ignoreParentGroups) ignoreParentGroups = true;
                    if (!group.blocksRaycasts) return false;
                }
                Mask mask = t.GetComponent<Mask>();
                if (mask != null && !mask.IsRaycastLocationValid(sp, eventCamera)) return false;
                RectMask2D rectMask = t.GetComponent<RectMask2D>();
                if (rectMask != null && !rectMask.IsRaycastLocationValid(sp, eventCamera)) return false;
                if (c != null && c.overrideSorting) break;
            }
            return true;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        [SerializeField] private bool m_Maskable = true;

        public bool maskable
        {
            get { return m_Maskable; }
            set { m_Maskable = value; }
        }
    }

    public class Text : MaskableGraphic
    {
        private static readonly Regex s_RichTextTags = new Regex(@"</?(b|i|size|color|material|quad)(=[^>]*)?>");

        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private Font m_Font;
        [SerializeField] private int m_FontSize = 14;
        [SerializeField] private FontStyle m_FontStyle = FontStyle.Normal;
        [SerializeField] private TextAnchor m_Alignment = TextAnchor.UpperLeft;
        [SerializeField] private bool m_AlignByGeometry;
        [SerializeField] private bool m_RichText = true;
        [SerializeField] private bool m_BestFit;
        [SerializeField] private int m_MinSize = 10;
        [SerializeField] private int m_MaxSize = 40;
        [SerializeField] private HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        [SerializeField] private VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        [SerializeField] private float m_LineSpacing = 1f;

        private TextGenerator m_TextCache;

        protected Text() { }

        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value ?? string.Empty; }
        }

        public Font font
        {
            get { return m_Font; }
            set { m_Font = value; }
        }

        public int fontSize
        {
            get { return m_FontSize; }
            set { m_FontSize = value; }
        }

        public FontStyle fontStyle
        {
            get { return m_FontStyle; }
            set { m_FontStyle = value; }
        }

        public TextAnchor alignment
        {
            get { return m_Alignment; }
            set { m_Alignment = value; }
        }

        public bool alignByGeometry
        {
            get { return m_AlignByGeometry; }
            set { m_AlignByGeometry = value; }
        }

        public bool supportRichText
        {
            get { return m_RichText; }
            set { m_RichText = value; }
        }

        public bool resizeTextForBestFit
        {
            get { return m_BestFit; }
            set { m_BestFit = value; }
        }

        public int resizeTextMinSize
        {
            get { return m_MinSize; }
            set { m_MinSize = value; }
        }

        public int resizeTextMaxSize
        {
            get { return m_MaxSize; }
            set { m_MaxSize = value; }
        }

        public HorizontalWrapMode horizontalOverflow
        {
            get { return m_HorizontalOverflow; }
            set { m_HorizontalOverflow = value; }
        }

        public VerticalWrapMode verticalOverflow
        {
            get { return m_VerticalOverflow; }
            set { m_VerticalOverflow = value; }
        }

        public float lineSpacing
        {
            get { return m_LineSpacing; }
            set { m_LineSpacing = value; }
        }

        public TextGenerator cachedTextGenerator => m_TextCache ?? (m_TextCache = new TextGenerator());

        // Generation pixels per canvas unit: the canvas's scale factor (every font is dynamic here).
        public float pixelsPerUnit => canvas != null ? canvas.scaleFactor : 1f;

        public TextGenerationSettings GetGenerationSettings(Vector2 extents)
        {
            TextGenerationSettings settings = new TextGenerationSettings();
            settings.generationExtents = extents;
            settings.font = m_Font;
            settings.fontSize = m_FontSize;
            settings.fontStyle = m_FontStyle;
            settings.lineSpacing = m_LineSpacing;
            settings.richText = m_RichText;
            settings.textAnchor = m_Alignment;
            settings.alignByGeometry = m_AlignByGeometry;
            settings.scaleFactor = pixelsPerUnit;
            settings.color = color;
            settings.resizeTextForBestFit = m_BestFit;
            settings.resizeTextMinSize = m_MinSize;
            settings.resizeTextMaxSize = m_MaxSize;
            settings.updateBounds = false;
            settings.verticalOverflow = m_VerticalOverflow;
            settings.horizontalOverflow = m_HorizontalOverflow;
            settings.generateOutOfBounds = false;
            settings.pivot = rectTransform != null ? rectTransform.pivot : new Vector2(0.5f, 0.5f);
            return settings;
        }

        // The text as shown: rich-text tags do not take room.
        private string VisibleText()
        {
            string s = m_Text ?? string.Empty;
            return m_RichText ? s_RichTextTags.Replace(s, string.Empty) : s;
        }

        private float CharWidth => Font.AdvancePerSize * m_FontSize;

        // Lines after breaking at newlines and, when wrapping, at the given width (words first, then characters).
        private List<string> Lines(float wrapWidth)
        {
            List<string> lines = new List<string>();
            foreach (string raw in VisibleText().Replace("\r\n", "\n").Split('\n'))
            {
                int maxChars = wrapWidth > 0f ? Mathf.Max(1, Mathf.FloorToInt(wrapWidth / CharWidth + 0.0001f)) : int.MaxValue;
                if (raw.Length <= maxChars)
                {
                    lines.Add(raw);
                    continue;
                }
                StringBuilder line = new StringBuilder();
                foreach (string word in raw.Split(' '))
                {
                    string w = word;
                    string candidate = line.Length == 0 ? w : line + " " + w;
                    if (candidate.Length <= maxChars)
                    {
                        line.Clear().Append(candidate);
                        continue;
                    }
                    if (line.Length > 0) lines.Add(line.ToString());
                    line.Clear();
                    while (w.Length > maxChars)
                    {
                        lines.Add(w.Substring(0, maxChars));
                        w = w.Substring(maxChars);
                    }
                    line.Append(w);
                }
                lines.Add(line.ToString());
            }
            return lines;
        }

        public virtual float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (string line in Lines(0f)) longest = Mathf.Max(longest, line.Length);
                return longest * CharWidth;
            }
        }

        public virtual float preferredHeight
        {
            get
            {
                float width = 0f;
                if (m_HorizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null) width = rectTransform.rect.width;
                return Lines(width).Count * m_FontSize * m_LineSpacing;
            }
        }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private bool m_FillCenter = true;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private bool m_FillClockwise = true;
        [SerializeField] private int m_FillOrigin;

        private Sprite m_OverrideSprite;

        protected Image() { }

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        public Sprite overrideSprite
        {
            get { return m_OverrideSprite != null ? m_OverrideSprite : sprite; }
            set { m_OverrideSprite = value; }
        }

        public Type type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public bool preserveAspect
        {
            get { return m_PreserveAspect; }
            set { m_PreserveAspect = value; }
        }

        public bool fillCenter
        {
            get { return m_FillCenter; }
            set { m_FillCenter = value; }
        }

        public FillMethod fillMethod
        {
            get { return m_FillMethod; }
            set
            {
                if (m_FillMethod == value) return;
                m_FillMethod = value;
                m_FillOrigin = 0;
            }
        }

        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }

        public bool fillClockwise
        {
            get { return m_FillClockwise; }
            set { m_FillClockwise = value; }
        }

        public int fillOrigin
        {
            get { return m_FillOrigin; }
            set { m_FillOrigin = value; }
        }

        // The sprite's pixel size, at 100 sprite pixels per canvas unit like Unity's default canvas.
        public void SetNativeSize()
        {
            Sprite s = overrideSprite;
            if (s == null) return;
            // Unlike Unity, which divides by the canvas's referencePixelsPerUnit, this stub always
            // divides by a fixed 100, so a canvas with another reference size gives a different
            // native size here.
            float ppu = s.pixelsPerUnit / 100f;
            float w = s.rect.width / ppu;
            float h = s.rect.height / ppu;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        protected RawImage() { }

        public Texture texture
        {
            get { return m_Texture; }
            set { m_Texture = value; }
        }

        public Rect uvRect
        {
            get { return m_UVRect; }
            set { m_UVRect = value; }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        [SerializeField] private bool m_ShowMaskGraphic = true;

        public bool showMaskGraphic
        {
            get { return m_ShowMaskGraphic; }
            set { m_ShowMaskGraphic = value; }
        }

        public RectTransform rectTransform => GetComponent<RectTransform>();

        public Graphic graphic => GetComponent<Graphic>();

        public virtual bool MaskEnabled() { return IsActive() && graphic != null; }

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return true;
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform => GetComponent<RectTransform>();

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return true;
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        [SerializeField] private bool m_IgnoreReversedGraphics = true;

        private Canvas m_Canvas;

        protected GraphicRaycaster() { }

        public bool ignoreReversedGraphics
        {
            get { return m_IgnoreReversedGraphics; }
            set { m_IgnoreReversedGraphics = value; }
        }

        private Canvas canvas => m_Canvas != null ? m_Canvas : (m_Canvas = GetComponent<Canvas>());

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;

        public override Camera eventCamera
        {
            get
            {
                Canvas c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay
                    || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null))
                    return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        // The canvas's graphics in drawing order (depth-first, later siblings drawn on top); nested canvases
        // have graphics of their own.
        private void CollectGraphics(Transform t, Canvas owner, List<Graphic> result)
        {
            if (!t.gameObject.activeSelf) return;
            if (t != owner.transform && t.GetComponent<Canvas>() != null) return;
            foreach (Graphic g in t.GetComponents<Graphic>()) result.Add(g);
            for (int i = 0; i < t.childCount; i++) CollectGraphics(t.GetChild(i), owner, result);
        }

        /// <summary>
        /// Unity's GraphicRaycaster can also let 2D or 3D colliders in front of the canvas block a
        /// hit (blockingObjects). This stub has no such setting and never tests colliders, so every
        /// graphic under the pointer is reported.
        /// </summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas c = canvas;
            if (c == null || !c.isActiveAndEnabled) return;
            Camera cam = eventCamera;
            Vector2 pointerPosition = eventData.position;
            List<Graphic> graphics = new List<Graphic>();
            CollectGraphics(c.transform, c, graphics);

            List<KeyValuePair<Graphic, int>> hits = new List<KeyValuePair<Graphic, int>>();
            for (int depth = 0; depth < graphics.Count; depth++)
            {
                Graphic g = graphics[depth];
                // Unity also skips a graphic that was not drawn (depth -1) or whose CanvasRenderer
                // is culled. This stub has no renderer state, so any active, enabled raycast
                // target counts.
                if (!g.raycastTarget || !g.isActiveAndEnabled) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, pointerPosition, cam)) continue;
                if (!g.Raycast(pointerPosition, cam)) continue;
                hits.Add(new KeyValuePair<Graphic, int>(g, depth));
            }
            hits.Sort((a, b) => b.Value.CompareTo(a.Value));

            Ray ray = cam != null ? cam.ScreenPointToRay(pointerPosition) : new Ray();
            foreach (KeyValuePair<Graphic, int> hit in hits)
            {
                GameObject go = hit.Key.gameObject;
                Transform trans = go.transform;
                Vector3 transForward = trans.forward;
                if (m_IgnoreReversedGraphics)
                {
                    bool facing = cam == null ? Vector3.Dot(Vector3.forward, transForward) > 0f
                        : Vector3.Dot(trans.position - cam.transform.position, transForward) >= 0f;
                    if (!facing) continue;
                }
                float distance = 0f;
                if (cam != null && c.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    distance = Vector3.Dot(transForward, trans.position - ray.origin) / Vector3.Dot(transForward, ray.direction);
                    if (distance < 0f) continue;
                }
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = go,
                    module = this,
                    distance = distance,
                    screenPosition = pointerPosition,
                    index = resultAppendList.Count,
                    depth = hit.Value,
                    sortingOrder = c.sortingOrder,
                    worldPosition = ray.origin + ray.direction * distance,
                    worldNormal = -transForward
                });
            }
        }
    }
}
