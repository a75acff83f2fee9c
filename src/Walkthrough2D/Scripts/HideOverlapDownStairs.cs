/*
 * Hides down-stair drawings that overlap an up-stair outline in the same room. GetStairsBatch
 * groups structure.stairs by the room their builder affects. GetDownStairsLinesToHide tests each
 * down builder in a group against that group's up-stair polygons. Every builder that intersects is
 * hidden.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Walkthrough2D
{
	public class HideOverlapDownStairs : IGenerateWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
            var stairsBatch = GetStairsBatch(structure.stairs);
            var lines = GetDownStairsLinesToHide(stairsBatch);
            foreach(DownStairsBuilder line in lines)
            {
                line.Hide();
            }
        }

        /// <summary>
        /// The room comes from the down builder when one exists, otherwise from the up builder;
        /// stairs with neither, or with no room, are skipped. A stair with both builders counts
        /// only as a down stair, so its up outline is never collected.
        /// </summary>
        private Dictionary<ArchRoom, BatchData> GetStairsBatch(IEnumerable<Stairs2D> stairs)
        {
            Dictionary<ArchRoom, BatchData> roomStairs = new Dictionary<ArchRoom, BatchData>();
            foreach(Stairs2D stairs2D in stairs)
            {
                ArchRoom room = null;
                DownStairsBuilder downStairs = stairs2D.downStairs;
                UpStairsBuilder upStairs = stairs2D.upStairs;

                if (downStairs != null)
                {
                    room = downStairs.affectedRoom;
                }
                else if(upStairs != null)
                {
                    room = upStairs.affectedRoom;
                }

                if (room == null)
                {
                    continue;
                }

                BatchData stairsList = null;
                if (!roomStairs.TryGetValue(room, out stairsList))
                {
                    stairsList = new BatchData();
                    roomStairs.Add(room, stairsList);
                }

                if (downStairs != null)
                {
                    stairsList.downStairs.Add(downStairs); 
                }
                else if (upStairs != null)
                {
                    // Up stairs are kept only as 2D outlines, because they are only tested against
                    // and never hidden.
                    stairsList.upStairPolygons.Add(Utils.To2D(upStairs.outline));
                }
            }

            return roomStairs;
        }

        /// <summary>
        /// Only stairs in the same room are compared. The first matching up polygon adds the
        /// builder and breaks the loop, and the set stops a builder from being hidden twice.
        /// </summary>
        private HashSet<DownStairsBuilder> GetDownStairsLinesToHide(Dictionary<ArchRoom, BatchData> stairsBatch)
        {
            HashSet<DownStairsBuilder> linesToHide = new HashSet<DownStairsBuilder>();
            foreach (KeyValuePair<ArchRoom, BatchData> roomAndStairs in stairsBatch)
			{
                BatchData batchStairs = roomAndStairs.Value;
                var downStairPolygons = batchStairs.downStairs;
				var upStairPolygons = batchStairs.upStairPolygons;
                foreach(DownStairsBuilder downStairs in downStairPolygons)
                {
                    foreach(Vector2[] upStairPolygon in upStairPolygons)
                    {
                        if(downStairs.IsIntersectingWith(upStairPolygon))
                        {
                            linesToHide.Add(downStairs);
                            break;
                        }
                    }
                }
            }

            return linesToHide;
        }

		/// <summary>
		/// Holds one room's down-stair builders and up-stair outlines, filled by GetStairsBatch.
		/// </summary>
		internal class BatchData {
            internal List<DownStairsBuilder> downStairs = new List<DownStairsBuilder>();
			internal List<Vector2[]> upStairPolygons = new List<Vector2[]>();
		}
	}
}
