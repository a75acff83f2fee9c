/*
 * Collects a RawOpening for each opening in the structure's walls. Only wall references whose
 * GameObject exists and carries a Wall component are used. RawOpening.Create runs for every
 * structure, but only an AreaModuleStructure keeps the results, in a set that is replaced on each
 * Generate.
 */
using UnityEngine;
using System.Collections.Generic;
using Walkthrough2D.AreaModule;

namespace Walkthrough2D
{
	public class GetOpeningReferences : IGenerateWalkthrough2D
    {
        public void Generate(W2DStructure structure)
        {
			AreaModuleStructure areaStructure = structure as AreaModuleStructure;
			if (areaStructure != null) {
				// A new set on each call, so earlier openings do not carry over.
				areaStructure.rawOpenings = new HashSet<RawOpening>();
			}

			if (structure.walls != null && structure.walls.Count > 0)
            {
                foreach (WallReference wallRef in structure.walls)
                {
					GameObject wallObj = wallRef.GetGameObject();
					if (wallObj == null) {
						continue;
					}
					
					Wall sketcherWall = wallObj.GetComponent<Wall>();
					if (sketcherWall == null) {
						continue;
					}

                    foreach (Opening opening in sketcherWall.openings)
                    {
						RawOpening addedOpening = RawOpening.Create(opening, structure);
						if (areaStructure != null) {
							areaStructure.rawOpenings.Add(addedOpening);
						}
                    }
                }
			}
        }
    }
}
