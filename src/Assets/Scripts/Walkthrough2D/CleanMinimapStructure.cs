/*
 * Resets a minimap structure by dropping its holder and user references and emptying its
 * collections; Generate runs the same reset.
 */
namespace Walkthrough2D
{
    using Minimap;
    using Walkthrough2D;
    using UnityEngine;

    public class CleanMinimapStructure : IGenerateWalkthrough2D, ICleanWalkthrough2D
	{
		public void Generate(W2DStructure structure)
		{
			Clean(structure);
		}

		public void Clean(W2DStructure structure)
        {
            // Nothing is cleared when no global holder exists.
            if (structure.globalHolder == null)
            {
                return;
            }

			var minimapStructure = structure as MinimapStructure;
			minimapStructure.objHolder = null;
			minimapStructure.userHolder = null;
			minimapStructure.user = null;

			// Emptied in place, not replaced.
			minimapStructure.avatarUsers.Clear();
			minimapStructure.objs.Clear();
			minimapStructure.followingViews.Clear();
			minimapStructure.minimapObjects.Clear();
		}
	}
}
