/*
 * Places the global holder at the target's position and reparents every holder under it. Each
 * holder is stacked 0.1 higher in local y in list order. The alignment holder's height is stored
 * in the static alignmentY, and both cameras are parented under the global holder.
 */
using UnityEngine;

namespace Walkthrough2D
{
    public class SetupGlobalHolderChildren : IGenerateWalkthrough2D
    {
        private bool isPreview;

        public SetupGlobalHolderChildren(bool preview = false)
        {
            isPreview = preview;
        }

        public void Generate(W2DStructure structure)
        {
            var globalHolder = structure.globalHolder.transform;
            var position = structure.target.transform.position;
            if (isPreview)
            {
                // Preview mode scales only the height by the storey multiplier.
                position.y *= StoreyReference.STOREY_POSY_MULTIPLIER;
            }

            globalHolder.position = position;

            var yAxisIndex = 0f;
            foreach (var holder in structure.holders)
            {
                holder.transform.SetParent(globalHolder);
                SetLocalY(holder.transform, yAxisIndex);

                // If the alignment holder is not in the list, alignmentY keeps its previous value.
                if (holder.transform == structure.alignmentHolder.transform)
                {
                    W2DStructure.alignmentY = yAxisIndex;
                }

                // So the third holder sits at 0.2.
                yAxisIndex += 0.1f;
            }

            structure.ParentToGlobalHolder(structure.camera.transform);
            structure.ParentToGlobalHolder(structure.initialCam.transform);
        }

        /// <summary>
        /// Keeps x and z and overwrites only the local y.
        /// </summary>
        public static void SetLocalY(Transform target, float yValue)
        {
            var lPos = target.transform.localPosition;
            lPos.y = yValue;
            target.transform.localPosition = lPos;
        }
    }
}
