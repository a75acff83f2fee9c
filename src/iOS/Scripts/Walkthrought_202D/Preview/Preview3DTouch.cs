/*
 * Hit-tests a collider at a world click point. SetView builds the TouchCollider from the camera
 * and the collider, so it must be called before IsTouched can return true. Reading the distance
 * property throws.
 */
using System;
using UnityEngine;
using Walkthrough2D.Preview;

namespace Walkthrough2D
{
    internal class Preview3DTouch : ITouchable
    {
        private TouchCollider touchCollider;
        private Collider collider;
        private PreviewStructure preview;

        public Preview3DTouch(Collider collider)
        {
            this.collider = collider;
        }

        public void SetView(Camera cam, PreviewStructure preview)
        {
            this.touchCollider = new TouchCollider(cam, collider);
        }

        public float distance
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool IsTouched(Vector3 worldClick)
        {
            // Before SetView has run, every touch reports false.
            if (touchCollider == null) return false;

            return touchCollider.IsTouched(worldClick);
        }
    }
}
