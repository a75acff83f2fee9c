/*
 * Wraps the scene object that shows one area mesh's highlight, created and destroyed through the
 * HighlightedAreas generator. Visibility can be set before Show and is applied once a renderer
 * exists.
 */
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public sealed class AreaHighlight : BaseComponent, IHighlight
    {
        private HighlightedAreas generator;
        private MeshRenderer renderer;
        public bool isHighlighted { get; private set; }
        public AreaMesh areaMesh { get; private set; }
        public GameObject view { get; private set; }

        /// <summary>
        /// Kept so that SetVisibility called before Show still takes effect.
        /// </summary>
        private bool isVisible = true;

        public AreaHighlight(AreaMesh mesh, HighlightedAreas generator)
        {
            this.generator = generator;
            this.areaMesh = mesh;
        }

        public void Hide()
        {
            generator.Destroy(view);
            isHighlighted = false;
        }

        public void SetVisibility(bool state)
        {
            isVisible = state;
            if (renderer != null)
            {
                renderer.enabled = state;
            }
        }

        public void Show()
        {
            view = generator.Create(areaMesh);
            if (view == null)
            {
                // If the generator returns no view, isHighlighted stays false and no renderer is
                // fetched.
                return;
            }

            // Shifts the view 0.3 units along its own y axis from where the generator placed it.
            view.transform.Translate(0, 0.3f, 0);
            renderer = view.GetComponent<MeshRenderer>();
            renderer.enabled = isVisible;
            if (areaMesh.highlightMaterial != null)
            {
                renderer.sharedMaterial = areaMesh.highlightMaterial;
            }
            isHighlighted = true;
        }
    }
}
