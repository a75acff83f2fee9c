/*
 * Base for objects whose world bounds can be projected to a screen rectangle for a camera.
 * Subclasses supply GetBounds. Update clears the dirty flag and caches both the bounds and the
 * screen rect, while SetDirty only raises the flag for callers to check.
 */
using UnityEngine;

using System;

public interface IBoundable
{
	Bounds GetBounds();
}

public abstract class ScreenBoundable : IBoundable
{
	private sealed class NullBoundable : IBoundable
	{
		private static Bounds bound;

		/// <summary>
		/// Returns a default Bounds, centred at the origin with zero size.
		/// </summary>
		public Bounds GetBounds()
		{
			return bound;
		}
	}

	public static IBoundable Null { get { return _null; } }
	private static IBoundable _null = new NullBoundable();


	public Camera viewCam { get; private set; }
	private bool _isDirty;

	protected ScreenBoundable(Camera cam)
	{
		viewCam = cam;
	}

	public Bounds cachedBound { get; private set; }
	public Rect cachedScreenRect { get; private set; }

	public abstract Bounds GetBounds();

	public Rect GetScreenRect(Camera viewingCamera = null)
	{
		// A camera passed in takes priority over the one given at construction, and with neither
		// one an exception is thrown.
		Camera targetCam = viewingCamera ?? viewCam;
		if (targetCam == null)
			throw new Exception("Unable to Generate Rect Without assigned cam");

		Bounds bounds;
		// While the highlighted door is a garage door, that door's total bounds replace this
		// object's own bounds.
		if (Walkthrough2D.HighlightDoor.currentDoorType == Door.Type.Garage)
			bounds = CameraController.door.transform.GetTotalBounds();
		else
			bounds = GetBounds();
		return UIHelper.GetScreenRect(targetCam, bounds);
	}

	private Vector2 WorldToScreenPoint(Camera cam, Vector3 world)
	{
		return cam.WorldToScreenPoint(world);
	}

	public bool IsDirty { get { return _isDirty; } }

	public void SetDirty()
	{
		_isDirty = true;
	}

	public void Update()
	{
		_isDirty = false;
		cachedBound = GetBounds();

		// GetScreenRect computes the bounds again, so GetBounds runs twice per Update.
		cachedScreenRect = GetScreenRect();
    }
}
