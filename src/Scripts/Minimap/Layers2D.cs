/*
 * Holds the minimap's layer transforms and works out the full extent of the drawn plan for the
 * camera. It can also lazily create extra room layers, set slightly above the room layer, for
 * low-head-height and unusable areas. Rooms are reparented onto those layers, and their visibility
 * is toggled together. The wall bounds, note bounds and opening outlines are merged in
 * GetFullBounds. The `structure` reference supplies the openings to include.
 */
using UnityEngine;
using Walkthrough2D.AreaModule;

namespace Walkthrough2D
{
    public sealed class Layers2D
    {
        private Transform wall, notes, roomLayer, roomLabel3DLayer;
        public Transform mainLayer { get; private set; }

        public float yPos => mainLayer.position.y;

        public Layers2D(
            W2DStructure structure
            , GameObject main
            , GameObject room
            , GameObject roomLabel3D
            , GameObject wall
            , GameObject notes)
        {
            mainLayer = main.transform;
            roomLayer = room.transform;
            roomLabel3DLayer = roomLabel3D.transform;

            this.structure = structure;

            this.wall = wall.transform;
            this.notes = notes.transform;
        }

        /// <summary>
        /// Starts from the wall layer bounds, adds note bounds when there are any, and then adds
        /// every outline point of each alive opening whose wall has a true exterior side.
        /// </summary>
        public Bounds GetFullBounds()
        {
            var result = MmCamera.GetStructureBounds(wall);

            if (notes.TryGetTotalBounds(out var bounds))
                result.Encapsulate(bounds);

            var showingOpens = structure.openingTracker.alive;

            foreach (var op in showingOpens)
            {
                var open = op.opening;
                // This local `wall` hides the `wall` field; from here on it is the opening's wall,
                // not the wall layer.
                var wall = open.wall;
                if(wall.HasTrueExteriorSide())
                {
                    var outline = Opening2DExtend.GetOutline(open);
                    
                    // Openings with no outline add nothing to the bounds.
                    if (outline == null)
                        continue;

                    // Outline points are 2D, so each is lifted into 3D at y 0 before it is merged.
                    foreach (var item in outline) result.Encapsulate(Utils.To3D(item, 0));
                }
            }

            return result;
        }

        //These are used to move the rooms on a layer based on the headheight and unusable height properties for areas
        private W2DStructure structure;

        /// <summary>
        /// Both fields stay null until first use, so the extra layers exist only once something
        /// asks for them.
        /// </summary>
        private Transform _lowHeadHeight, _unusableSpace;

        private Transform lowHeadHeight
        {
            get
            {
                if (_lowHeadHeight == null)
                {
                    // Built at the room layer's position and raised 0.11, which puts it 0.01 above
                    // the unusable-space layer, then moved under the main layer.
                    _lowHeadHeight = CreateLayer("LowHeadHeightLayer", roomLayer, 0.11f);
                    // SetParent keeps the world position here, so the offset from the room layer
                    // is kept after the move.
                    _lowHeadHeight.SetParent(mainLayer);
                }

                return _lowHeadHeight;
            }
        }

        public void ParentToLowHeadHeight(Transform transform) => ParentToLayer(lowHeadHeight, transform);

        private Transform unusableSpace
        {
            get
            {
                if (_unusableSpace == null)
                {
                    _unusableSpace = CreateLayer("UnusableSpaceLayer", roomLayer, 0.1f);
                    _unusableSpace.SetParent(mainLayer);
                }

                return _unusableSpace;
            }
        }

        public void ParentToUnusableSpace(Transform transform) => ParentToLayer(unusableSpace, transform);

        /// <summary>
        /// Calling this creates both layers if they are missing, even when it hides them.
        /// </summary>
        public void ShowUnusableAndLowCeiling(bool state)
        {
            unusableSpace.gameObject.SetActive(state);
            lowHeadHeight.gameObject.SetActive(state);
        }

        private void ParentToLayer(Transform layer, Transform child)
        {
            child.SetParent(layer);
            child.FollowParentYAxis();
        }

        public void SetHighlightVisibiliyOfRoom(bool state)
        {
            // Each room's first child is treated as its highlight; rooms with no children are
            // skipped.
            for (int i = roomLayer.childCount - 1; i >= 0; --i)
            {
                var child = roomLayer.GetChild(i);

                if (child.childCount > 0)
                {
                    var highlightChild = child.GetChild(0);

                    if (highlightChild != null)
                    {
                        highlightChild.gameObject.SetActive(state);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a bare GameObject, makes it follow `parent`, then shifts it up by `yOffset` in
        /// its own local space.
        /// </summary>
        private static Transform CreateLayer(string name, Transform parent, float yOffset)
        {
            var go = new GameObject(name);
            var layer = go.transform;
            layer.FollowParent(parent);
            layer.Translate(0, yOffset, 0);

            return layer;
        }

        /// <summary>
        /// Created on first access, and its object is made to follow the main layer.
        /// </summary>
        public HighlightedAreas highlightedAreas
        {
            get
            {
                if (_highlightedAreas == null)
                {
                    _highlightedAreas = new HighlightedAreas();
                    _highlightedAreas.Initialize().transform.FollowParent(mainLayer);
                }

                return _highlightedAreas;
            }
        }

        private HighlightedAreas _highlightedAreas = null;

        public void SetRoomLabelParent(Transform parent)
        {
            // SetParent keeps world position, which would change the local offset; saving it first
            // and restoring it afterwards keeps the same offset under the new parent.
            var originalPos = roomLabel3DLayer.localPosition;

            roomLabel3DLayer.SetParent(parent);
            roomLabel3DLayer.localPosition = originalPos;
        }
    }
}
