/*
 * Init picks the canvas scaler that all scale values follow, then UpdateUIScale recomputes screen
 * density, the canvas scale factor and the canvas-space screen size into public static fields that
 * other UI code reads. Init must run first: until then no scaler is set and the scale factor falls
 * back to the density ratio. UpdateUIScale also raises IsResizing and IsHeightChange for the frame
 * in which it sees a new screen size. The other methods keep no state: they find named or typed
 * children, add components once, set anchors and pivots, and project world bounds to the screen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// UI helpers: canvas scale and screen density, lookup of named children, anchors and screen rectangles.
public static class UIHelper
{
	/// <summary>
	/// Used when Screen.dpi reports 0, and the divisor for dpiRatio: a dpi of 192 gives a ratio of
	/// 2.
	/// </summary>
	const float ReferenceDpi = 96f;

	public static float canvasScaleFactor = 1f;
	/// <summary>
	/// Read once, when the class is first used; UpdateUIScale replaces them with the canvas-space
	/// size.
	/// </summary>
	public static float canvasScalerWidth = Screen.width;
	public static float canvasScalerHeight = Screen.height;
	public static float dpi = ReferenceDpi;
	public static float dpiRatio = 1f;
	/// <summary>
	/// Multiplies the reported dpi; the value 1 leaves it unchanged.
	/// </summary>
	public static float webGLPixelRatio = 1f;
	/// <summary>
	/// Takes the main scale factor, but only while it is in ConstantPixelSize mode.
	/// </summary>
	public static CanvasScaler previewCanvasScaler;
	public static bool IsResizing;
	public static bool IsHeightChange;

	static CanvasScaler mainCanvasScaler;
	/// <summary>
	/// -1 means no size seen yet, so the first update after Init does not report a resize.
	/// </summary>
	static int lastScreenWidth = -1;
	static int lastScreenHeight = -1;

	// Reads the main canvas scaler (the app's canvas, else the first in the scene) and computes the scale values.
	public static void Init()
	{
		// Cleared first so that a stale scaler is not kept when both lookups fail.
		mainCanvasScaler = null;
		if (CameraController.self != null && CameraController.self.newCanvas != null)
			mainCanvasScaler = CameraController.self.newCanvas.GetComponent<CanvasScaler>();
		if (mainCanvasScaler == null)
			mainCanvasScaler = Object.FindObjectOfType<CanvasScaler>();
		// Reset so that the following update counts as the first and raises no resize flags.
		lastScreenWidth = lastScreenHeight = -1;
		UpdateUIScale();
	}

	// Called each frame: recomputes the scale and flags a change of the screen size.
	public static void UpdateUIScale()
	{
		int width = Screen.width, height = Screen.height;
		// From 1920x1080 to 1280x1080, IsResizing is true and IsHeightChange is false.
		IsResizing = lastScreenWidth >= 0 && (width != lastScreenWidth || height != lastScreenHeight);
		IsHeightChange = lastScreenHeight >= 0 && height != lastScreenHeight;
		lastScreenWidth = width;
		lastScreenHeight = height;

		// With Screen.dpi 0 and a pixel ratio of 2, dpi is 192 and dpiRatio is 2.
		dpi = (Screen.dpi > 0f ? Screen.dpi : ReferenceDpi) * webGLPixelRatio;
		dpiRatio = dpi / ReferenceDpi;
		// dpiRatio must already be updated, since with no scaler the factor is dpiRatio.
		canvasScaleFactor = ScaleFactorOf(mainCanvasScaler, width, height);
		// Canvas-space size: 1920x1080 at a factor of 2 gives 960x540.
		canvasScalerWidth = width / canvasScaleFactor;
		canvasScalerHeight = height / canvasScaleFactor;
		if (previewCanvasScaler != null && previewCanvasScaler.uiScaleMode == CanvasScaler.ScaleMode.ConstantPixelSize)
			previewCanvasScaler.scaleFactor = canvasScaleFactor;
	}

	// As Unity's CanvasScaler computes it (match width or height, on a log scale).
	static float ScaleFactorOf(CanvasScaler scaler, int width, int height)
	{
		if (scaler == null)
			return dpiRatio;
		// Other modes return the factor set on the scaler itself.
		if (scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize)
			return scaler.scaleFactor;
		Vector2 reference = scaler.referenceResolution;
		// Guards the divisions and logarithms below against a zero reference.
		if (reference.x <= 0f || reference.y <= 0f)
			return 1f;
		float logWidth = (float)System.Math.Log(width / reference.x, 2.0);
		float logHeight = (float)System.Math.Log(height / reference.y, 2.0);
		switch (scaler.screenMatchMode)
		{
			case CanvasScaler.ScreenMatchMode.Expand:
				// Expand takes the smaller ratio: reference 1920x1080 on a 3840x1080 screen gives
				// min(2, 1) = 1; Shrink below gives 2.
				return Mathf.Min(width / reference.x, height / reference.y);
			case CanvasScaler.ScreenMatchMode.Shrink:
				return Mathf.Max(width / reference.x, height / reference.y);
			default:
				// Same case, match 0.5: log2 width 1 and height 0 lerp to 0.5, giving 2^0.5 ≈
				// 1.41.
				return Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, scaler.matchWidthOrHeight));
		}
	}

	// Height in screen pixels of the on-screen keyboard, 0 when none is shown.
	public static float GetKeyboardHeight()
	{
		OnScreenKeyboard keyboard = Object.FindObjectOfType<OnScreenKeyboard>();
		if (keyboard == null || !keyboard.gameObject.activeInHierarchy)
			return 0f;
		RectTransform rect = keyboard.transform as RectTransform;
		// The rect height is in canvas units; 300 at a scale factor of 2 is 600 pixels.
		return rect != null ? rect.rect.height * canvasScaleFactor : 0f;
	}

	// The named descendant's component (inactive ones included), or null.
	public static T FindObject<T>(this Transform parent, string name) where T : Component
	{
		if (parent == null)
			return null;
		// The search includes inactive objects and the parent itself, in hierarchy order; a
		// same-named object without T is skipped and the search goes on.
		foreach (Transform child in parent.GetComponentsInChildren<Transform>(true))
		{
			if (child != parent && child.name == name)
			{
				T component = child.GetComponent<T>();
				if (component != null)
					return component;
			}
		}
		return null;
	}

	public static T[] GetChild<T>(Transform parent) where T : Component
	{
		// Includes inactive children and the parent's own components.
		return parent.GetComponentsInChildren<T>(true);
	}

	public static T GetObject<T>(IEnumerable<Transform> children, string name) where T : Component
	{
		foreach (Transform child in children)
		{
			if (child.name == name)
			{
				T component = child.GetComponent<T>();
				if (component != null)
					return component;
			}
		}
		return null;
	}

	public static T AddOrGet<T>(GameObject go) where T : Component
	{
		T component = go.GetComponent<T>();
		// Reuses an existing component, so calling this twice does not add a second one.
		return component != null ? component : go.AddComponent<T>();
	}

	// Sets the anchors of the rect to the given corner, edge, centre or stretch, and its pivot.
	public static void ChangeAnchor(this RectTransform rect, UIAnchor anchor, Vector2 pivot)
	{
		Vector2 min, max;
		switch (anchor)
		{
			case UIAnchor.TOPLEFT: min = max = new Vector2(0f, 1f); break;
			case UIAnchor.TOPCENTER: min = max = new Vector2(0.5f, 1f); break;
			case UIAnchor.TOPRIGHT: min = max = new Vector2(1f, 1f); break;
			case UIAnchor.MIDLEFT: min = max = new Vector2(0f, 0.5f); break;
			case UIAnchor.MIDCENTER: min = max = new Vector2(0.5f, 0.5f); break;
			case UIAnchor.MIDRIGHT: min = max = new Vector2(1f, 0.5f); break;
			case UIAnchor.BOTTOMLEFT: min = max = new Vector2(0f, 0f); break;
			case UIAnchor.BOTTOMCENTER: min = max = new Vector2(0.5f, 0f); break;
			case UIAnchor.BOTTOMRIGHT: min = max = new Vector2(1f, 0f); break;
			case UIAnchor.LEFTSTRETCH: min = new Vector2(0f, 0f); max = new Vector2(0f, 1f); break;
			case UIAnchor.CENTERSTRETCH: min = new Vector2(0.5f, 0f); max = new Vector2(0.5f, 1f); break;
			case UIAnchor.RIGHTSTRETCH: min = new Vector2(1f, 0f); max = new Vector2(1f, 1f); break;
			case UIAnchor.BOTTOMSTRETCH: min = new Vector2(0f, 0f); max = new Vector2(1f, 0f); break;
			case UIAnchor.MIDSTRETCH: min = new Vector2(0f, 0.5f); max = new Vector2(1f, 0.5f); break;
			case UIAnchor.TOPSTRETCH: min = new Vector2(0f, 1f); max = new Vector2(1f, 1f); break;
			// Full stretch and any other value: the anchors cover the whole parent.
			default: min = new Vector2(0f, 0f); max = new Vector2(1f, 1f); break;
		}
		rect.anchorMin = min;
		rect.anchorMax = max;
		rect.pivot = pivot;
	}

	// Puts the rect's edges on its anchors (no offsets).
	public static void ResetOffset(this RectTransform rect)
	{
		// With stretch anchors the rect fills its anchor area; with point anchors its size becomes
		// zero.
		rect.offsetMin = Vector2.zero;
		rect.offsetMax = Vector2.zero;
	}

	// The screen rectangle that the bounds cover in the camera's view.
	public static Rect GetScreenRect(Camera camera, Bounds bounds)
	{
		Vector3 c = bounds.center, e = bounds.extents;
		Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
		for (int i = 0; i < 8; i++)
		{
			// Bits 0, 1 and 2 of i pick the minus or plus extent on x, y and z, so i = 5 is (+x,
			// -y, +z) and all eight corners are covered.
			Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
			Vector3 screen = camera.WorldToScreenPoint(corner);
			// The screen point's z (its depth) is dropped when it is converted to a Vector2.
			min = Vector2.Min(min, screen);
			max = Vector2.Max(max, screen);
		}
		return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
	}
}
