/*
 * Screen-boundable that covers every renderer under a set of GameObjects, then grows and shifts
 * that box by the offsets set through SetExtendOffset.
 */
using UnityEngine;


public class GameObjectBounds : ScreenBoundable
{
	private GameObject[] targets;

	private Vector3 position = Vector3.zero;
	private Vector3 extendSize = Vector3.zero;

	public GameObjectBounds(Camera cam, params GameObject[] objs) : base(cam)
	{
		targets = objs;
	}

	public void SetExtendOffset(Vector3? sizeOffset, Vector3? positionOffset)
	{
		// A null argument keeps the offset that was set before.
		if (sizeOffset.HasValue)
			extendSize = sizeOffset.Value;
		if (positionOffset.HasValue)
			position = positionOffset.Value;
	}

	public override Bounds GetBounds()
	{
		Bounds b = new Bounds();
		bool isFirst = true;

		foreach (var targetGo in targets)
		{
			// Passing true includes renderers on inactive children.
			var renderers = targetGo.GetComponentsInChildren<Renderer>(true);
			for (int i = 0, j = renderers.Length; i < j; i++)
			{
				var targetBounds = renderers[i].bounds;
				// Seeding with the first renderer's bounds keeps the default box at the origin out
				// of the union. When there are no renderers, only the offsets are applied to that
				// default box.
				if (isFirst)
				{
					b = targetBounds;
					isFirst = false;
				}
				else
					b.Encapsulate(targetBounds);
			}
		}
		b.size += extendSize;
		b.center += position;

        return b;
	}
}
