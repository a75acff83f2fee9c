/*
 * Offers a static DrawText call that takes a position, text, optional colour and duration.
 */
using UnityEngine;

public class DebugLabels : MonoBehaviour {
    public static void DrawText(Vector3 pos, string text, Color? color = null, float duration = 0) {
    }
}
