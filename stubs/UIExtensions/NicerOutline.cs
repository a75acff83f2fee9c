// Stand-in for UnityEngine.UI.Extensions.NicerOutline (Unity UI Extensions): an outline effect on the graphic
// beside it. Nothing is drawn: it holds its colour, distance and whether it is on (enabled).
namespace UnityEngine.UI.Extensions
{
    public class NicerOutline : BaseMeshEffect
    {
        [SerializeField] private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);
        [SerializeField] private Vector2 m_EffectDistance = new Vector2(1f, -1f);
        [SerializeField] private bool m_UseGraphicAlpha = true;

        protected NicerOutline() { }

        public Color effectColor { get { return m_EffectColor; } set { m_EffectColor = value; } }

        public Vector2 effectDistance { get { return m_EffectDistance; } set { m_EffectDistance = value; } }

        public bool useGraphicAlpha { get { return m_UseGraphicAlpha; } set { m_UseGraphicAlpha = value; } }
    }
}
