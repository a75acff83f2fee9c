/*
 * Screen-boundable whose world bounds are those of a single sprite renderer.
 */
using UnityEngine;

public class SpriteRenderBounds : ScreenBoundable
{
	private SpriteRenderer renderer;

	public SpriteRenderBounds(SpriteRenderer renderer, Camera cam) : base (cam)
	{
		this.renderer = renderer;

	}
	public override Bounds GetBounds()
	{
		return renderer.bounds;
	}
}
