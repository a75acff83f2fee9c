/*
 * Counts the points added for a wall; GetColors appends that many copies of one colour, black
 * until SetColor changes it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
	internal sealed class WallPointsColor
	{
		public Wall parent;
		private int colorCount = 0;
		private Color color = Color.black;

		public WallPointsColor(Wall wall)
		{
			parent = wall;
		}

		public void AddColorPoint()
		{
			colorCount++;
		}

		public void SetColor(Color color)
		{
			this.color = color;
		}

		public void GetColors(ref List<Color32> colors)
		{
			for(int i = 0; i < colorCount; i++)
			{
				colors.Add(color);
			}
		}
	}
}
