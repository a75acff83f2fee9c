/*
 * Screen-boundable whose bounds cover all the 3D points of a dictionary of Vectrosity lines.
 */
using UnityEngine;
using Vectrosity;

using System.Collections.Generic;

public class VectorLineBounds : ScreenBoundable
{
	/// <summary>
	/// This static buffer is shared by all instances and is cleared before each GetBounds call.
	/// </summary>
	private static List<Vector3> points = new List<Vector3>();

	private Dictionary<string, VectorLine> lineDictionary;

	public VectorLineBounds(Dictionary<string, VectorLine> lineDictionary, Camera cam) : base(cam)
	{
		this.lineDictionary = lineDictionary;
	}

	public override Bounds GetBounds()
	{
		points.Clear();
		PopulatePointsFromDictionary();
		return VectorManager.GetBounds(points);
	}

	private void PopulatePointsFromDictionary()
	{
		if (lineDictionary == null)
			return;

		foreach (var e in lineDictionary)
		{
			// 2D lines are logged as errors and left out of the point set.
			if (e.Value.is2D)
				Utils.LogError("Line is 2D. Currently unsupported to generate bounds");
			else
				points.AddRange(e.Value.points3);
		}
	}
}
