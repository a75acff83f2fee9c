using UnityEngine;

namespace Walkthrough2D
{
	public static class GameConstants
	{
		// colour of regions (rooms, areas, storeys) that are not active
		public static readonly Color REGION_INACTIVE_GRAY = new Color(0.75f, 0.75f, 0.75f, 1f);
	}
}
