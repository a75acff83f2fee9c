/*
 * Holds a two-state Direction and redraws the background colour and the handle's anchors from it
 * in UpdateView, which Awake, SetDirection, SetInteractable and SetOptionBgColor call after
 * changing state. Left clicks flip the direction through SetDirection, which notifies
 * onChangeDirection unless told not to, and the static helpers do nothing for a null toggle.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Two-position slide switch: a click moves the handle to the other side and tells onChangeDirection.
public class APEXSlideToggle : Selectable, IPointerClickHandler
{
	public enum Direction { LEFT = 0, RIGHT = 1 }

	public event Action<Direction> onChangeDirection;

	public RectTransform handle;
	public Image background;

	Direction currentDirection = Direction.LEFT;
	Color leftColor = Color.gray;
	Color rightColor = Color.white;

	public Direction CurrentDirection { get { return currentDirection; } }

	protected override void Awake()
	{
		base.Awake();
		if (background == null)
			background = GetComponent<Image>();
		// Falls back to the first child; if that child has no RectTransform the cast leaves handle
		// null and the handle is never moved.
		if (handle == null && transform.childCount > 0)
			handle = transform.GetChild(0) as RectTransform;
		UpdateView();
	}

	public void SetDirection(Direction direction, bool dispatchListener = true)
	{
		currentDirection = direction;
		UpdateView();
		// Passing false lets callers set the position without running the listeners.
		if (dispatchListener && onChangeDirection != null)
			onChangeDirection(direction);
	}

	// The handle jumps (no slide) when not animated; the stand-in has no slide either way.
	public static void SetDirection(APEXSlideToggle toggle, Direction direction, bool animate, bool dispatchListener)
	{
		if (toggle != null)
			toggle.SetDirection(direction, dispatchListener);
	}

	public void SetInteractable(bool value)
	{
		interactable = value;
		UpdateView();
	}

	public static void SetOptionBgColor(APEXSlideToggle toggle, Color left, Color right)
	{
		if (toggle == null)
			return;
		toggle.leftColor = left;
		toggle.rightColor = right;
		toggle.UpdateView();
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
			return;
		SetDirection(currentDirection == Direction.LEFT ? Direction.RIGHT : Direction.LEFT);
	}

	void UpdateView()
	{
		if (background != null)
		{
			Color color = currentDirection == Direction.RIGHT ? rightColor : leftColor;
			// A disabled switch keeps its colour but halves the alpha: an opaque 1.0 becomes 0.5.
			if (!interactable)
				color.a *= 0.5f;
			background.color = color;
		}
		if (handle != null)
		{
			// Anchors and pivot share one x, 0 for the left edge or 1 for the right, and the x
			// offset is zeroed, so the handle sits flush against that edge whatever its width.
			float x = currentDirection == Direction.RIGHT ? 1f : 0f;
			handle.anchorMin = new Vector2(x, handle.anchorMin.y);
			handle.anchorMax = new Vector2(x, handle.anchorMax.y);
			handle.pivot = new Vector2(x, handle.pivot.y);
			handle.anchoredPosition = new Vector2(0f, handle.anchoredPosition.y);
		}
	}
}
