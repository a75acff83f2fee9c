/*
 * Measures how large a world-space TextMeshPro label appears on screen. The label's corners are
 * rotated and projected through a camera, and a hidden UI text found under "ProjectedTMP" is sized
 * to that screen rectangle. Auto-sizing then picks a font size, which is reported as a position
 * between the given minimum and maximum. The UI text lookup is cached, and the corner buffer is
 * static and shared.
 */
using TMPro;
using UnityEngine;

namespace Walkthrough2D
{
	public class TMPVisibility : MonoBehaviour
	{
		public static TMPVisibility Instance => CameraController.self.textMeshHideController;
		TextMeshProUGUI[] _projectedTMPs = null;
    	TextMeshProUGUI[] projectedTMPs
		{
			get
			{
				// Found by name on first access only; later calls reuse the cached array.
				if (_projectedTMPs == null)
				{
					GameObject go = GameObject.Find("ProjectedTMP");
					_projectedTMPs = go.GetComponentsInChildren<TextMeshProUGUI>();
				}
				return _projectedTMPs;
			}
		}

		/// <summary>
		/// Returns 0..1, or -1 if the text overflows even at fontSizeMin; e.g. min 10, max 30,
		/// auto-sized 20 gives 0.5.
		/// </summary>
		public float ComputeTextSizeRatio(
			float fontSizeMin, float fontSizeMax, TextMeshPro sourceTMP,
			Camera viewingCamera, float angle)
		{
			// Get corners
			var rectTransform = sourceTMP.rectTransform;
			rectTransform.GetWorldCorners(corners);

			// Rotate first
			var rotation = Quaternion.Euler(0, angle, 0);
			// Rotates about the world Y axis through the origin, by angle degrees.
			corners[0] = rotation * corners[0];
			corners[1] = rotation * corners[1];
			corners[2] = rotation * corners[2];
			corners[3] = rotation * corners[3];

			// Compute min, max in screen space
			Vector3 min, max;
			// Only the two extreme corners of the axis-aligned box are projected.
			FindMinMaxPosition(corners, out min, out max);
			max = viewingCamera.WorldToScreenPoint(max);
			min = viewingCamera.WorldToScreenPoint(min);

			// The rect's transform
			Vector3 position = (min + max) * 0.5f;
			Vector2 size = new Vector2(Mathf.Abs(max.x - min.x), Mathf.Abs(max.y - min.y));
			// Converts screen pixels to canvas units.
			size /= UIHelper.canvasScaleFactor;

			var projectedTMP = projectedTMPs[0];

			projectedTMP.text = sourceTMP.text;
			projectedTMP.enableWordWrapping = false;
			projectedTMP.enableAutoSizing = true;
			projectedTMP.fontSizeMin = fontSizeMin;
			projectedTMP.fontSizeMax = fontSizeMax;
			projectedTMP.overflowMode = TextOverflowModes.Overflow;

			var tmpRT = projectedTMP.rectTransform;
			tmpRT.anchorMax = rectTransform.anchorMax;
			tmpRT.anchorMin = rectTransform.anchorMin;
			tmpRT.pivot = rectTransform.pivot;

			tmpRT.position = position;
			tmpRT.sizeDelta = size;

			// Forced so that fontSize and isTextOverflowing reflect the new rect within this call.
			tmpRT.ForceUpdateRectTransforms();
			projectedTMP.ForceMeshUpdate();

			return !projectedTMP.isTextOverflowing ? Mathf.InverseLerp(fontSizeMin, fontSizeMax, projectedTMP.fontSize) : -1;
		}
		static Vector3[] corners = new Vector3[4];

		/// <summary>
		/// Component-wise bounds; points must hold at least one element.
		/// </summary>
		static void FindMinMaxPosition(Vector3[] points, out Vector3 min, out Vector3 max)
		{
			min = points[0];
			max = points[0];
			for (int i = 1; i < points.Length; ++i)
			{
				min = Vector3.Min(points[i], min);
				max = Vector3.Max(points[i], max);
			}
		}
	}
}
