// Stand-in for UnityEngine.Light, LightShadows, RenderSettings, QualitySettings and Gizmos (Unity is not here):
// nothing is lit or drawn; they hold what is set on them. Quality levels are Unity's default six, each with its
// default anti-aliasing, which SetQualityLevel applies.
namespace UnityEngine
{
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        static readonly string[] s_Names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        static readonly int[] s_AntiAliasing = { 0, 0, 0, 2, 4, 4 };
        static int s_Level = 5;

        public static int antiAliasing { get; set; } = 4;

        /// <summary>
        /// Anti-aliasing changes even when applyExpensiveChanges is false; Unity skips such
        /// expensive changes then.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index < 0 || index >= s_Names.Length) return;
            s_Level = index;
            antiAliasing = s_AntiAliasing[index];
        }
    }

    // Editor-only drawing in Unity: draws nothing here.
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }
}
