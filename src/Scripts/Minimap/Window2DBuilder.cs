/*
 * Abstract base for builders that produce a window's 2D view. NewBuilder creates the subclass, and
 * Initialize caches the window reference, its 3D window, opening, metadata and holder before
 * calling OnInitialize. That order lets subclasses use all those properties inside OnInitialize.
 * The base also converts wall thickness into pixels for the Vectrosity camera. It can give a
 * Vectrosity line a mesh collider that is refreshed a second later.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

namespace Walkthrough2D
{
    public abstract class Window2DBuilder : ViewBuilder
    {
        public VectorLine openingLine;

        protected abstract void OnInitialize();
        
        #region Reference

        protected WindowReference window2D { get; private set; }

        protected Window window3D { get; private set; }

        protected ArchWindowMetadata metadata { get; private set; }

        protected Opening opening { get; private set; }
        
        protected Transform holderTransform { get; private set; }
        protected GameObject holderGameobject { get; private set; }
        public override GameObject createdView => holderGameobject;

        #endregion
        
        #region Draw

        protected static Camera vectrosityCam => VectorLine.Camera3D;

        /// <summary>
        /// Example: thickness 0.2 at 0.01 units per pixel gives 20 pixels; this needs
        /// VectorLine.Camera3D to be set.
        /// </summary>
        protected float wallThincknesInPixel => window2D.thickness / ScalarConversion.UnitsPerPixel(vectrosityCam);

        #endregion
        
        public static T NewBuilder<T>(WindowReference window2D) where T : Window2DBuilder, new()
        {
            var result = new T();
            result.Initialize(window2D);

            return result;
        }

        private void Initialize(WindowReference window2D)
        {
            this.window2D = window2D;
            window3D = window2D.window;
            opening = window3D.opening;
            metadata = ArchWindowMetadata.Create(window3D.opening, window3D.type, window3D.panelCount);
            holderTransform = window2D.GetTransform();
            holderGameobject = holderTransform.gameObject;
            
            // Runs last, after every cached property is filled in.
            OnInitialize();
        }

        public List<VectorLine> visibleLines = new List<VectorLine>();
        
        protected List<VectorLine> ud = new List<VectorLine>();
        
        /// <summary>
        /// Quietly does nothing when the line object has no MeshFilter; otherwise it reuses or adds
        /// a MeshCollider.
        /// </summary>
        protected void AddColliderOnVectorLine(VectorLine line)
        {
            var go = line.rectTransform.gameObject;
            if (go == null)
                return;

            var mesh = go.GetComponent<MeshFilter>();
            if (mesh == null)
                return;

            var coll = go.GetComponent<MeshCollider>();
            if (coll == null)
                coll = go.AddComponent<MeshCollider>();

            // Clearing sharedMesh before assigning it makes Unity rebuild the collider even when
            // the same mesh is set again.
            coll.sharedMesh = null;
            coll.sharedMesh = mesh.sharedMesh;
            // This builder is not a MonoBehaviour, so the coroutine runs on MainSystem.shared.
            MainSystem.shared.StartCoroutine(UpdateCollider(coll));
        }

        /// <summary>
        /// One static WaitForSeconds is shared by every builder rather than allocated per call.
        /// </summary>
        private static WaitForSeconds delayInSecond = new WaitForSeconds(1.0f);

        /// <summary>
        /// After one second the collider is toggled off and on to refresh it; a collider destroyed
        /// in the meantime is skipped.
        /// </summary>
        private IEnumerator UpdateCollider(MeshCollider collider)
        {
            yield return delayInSecond;

            if (collider != null)
            {
                collider.enabled = false;
                collider.enabled = true;
            }
        }
    }
}
