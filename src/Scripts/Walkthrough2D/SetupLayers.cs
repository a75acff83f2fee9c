/*
 * Applies the configured layer to the whole global holder hierarchy, but only when the holder's
 * transform reports a change or the opening tracker has added or removed items. Update simply
 * reruns Generate.
 */
using UnityEngine;

namespace Walkthrough2D
{
    class SetAllLayers : IGenerateWalkthrough2D, IUpdateWalkthrough2D
    {
        private int _layer = -1;
        /// <summary>
        /// -1 is passed through to Utils.SetRecursiveLayer unchanged when no ignore layer is given.
        /// </summary>
        private int _ignoreLayer = -1;

        public SetAllLayers(int layer, int ignoreLayer = -1)
        {
            _layer = layer;
            _ignoreLayer = ignoreLayer;
        }

        private SetAllLayers() { }

        public void Generate(W2DStructure structure)
        {
            var holder = structure.globalHolder.transform;
            bool openingDirty = structure.openingTracker.HasNewItem() || structure.openingTracker.HasRemovedItem();

            if (!holder.hasChanged && !openingDirty) return;

            Utils.SetRecursiveLayer(holder, _layer, _ignoreLayer);
        }

        /// <summary>
        /// Sets the layer on target and visits its first count children, skipping any child named
        /// "DimensionHolder" together with its whole subtree.
        /// </summary>
        private void RecursiveLayerSet(Transform target, int count, int layer)
        {
            target.gameObject.layer = layer;

            for (var i = 0; i < count; i++)
            {
                var childrenTarget = target.GetChild(i);

                if (childrenTarget.name.Equals("DimensionHolder")) continue;

                childrenTarget.gameObject.layer = layer;

                if (childrenTarget.childCount > 0)
                    RecursiveLayerSet(childrenTarget, childrenTarget.childCount, layer);
            }
        }

        public void Update(W2DStructure structure)
        {
            Generate(structure);
        }
    }
}
