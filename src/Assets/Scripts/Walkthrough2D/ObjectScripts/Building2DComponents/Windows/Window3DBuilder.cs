using System.Collections.Generic;
using UnityEngine;

namespace Tango_AR_3D_Space_Plotter
{
    /// <summary>
    /// Builds the 3D panes of a Window: the subclass lays out the panes (PopulatePanel, in storey space) and makes
    /// their geometry (OnCreate3D) under a holder object that stands at the bottom of the opening.
    /// </summary>
    public abstract class Window3DBuilder
    {
        public const float THICKNESS_3D = 0.05f;

        public Window window { get; private set; }
        public ArchWindowMetadata metadata { get; private set; }
        public Opening opening => window != null ? window.opening : null;
        public Wall wall => opening != null ? opening.wall : null;

        /// <summary>The opening in the wall's parametric space: x along the wall, y up.</summary>
        public Rect openingRect => new Rect(opening.startDist, opening.bottom, opening.ArcWidth(), opening.Height());

        public List<Panel2D> panels = new List<Panel2D>();

        protected GameObject holderGameobject { get; private set; }
        protected Transform holderTransform { get; private set; }

        /// <summary>When set, each pane gets its own collider.</summary>
        protected bool addColliderPerPanel;

        public static T NewBuilder<T>(Window window, ArchWindowMetadata metadata) where T : Window3DBuilder, new()
        {
            var result = new T();
            result.window = window;
            result.metadata = metadata;
            return result;
        }

        /// <summary>Lays out the panes again from the current opening.</summary>
        public void UpdatePanels()
        {
            panels.Clear();
            if (wall != null)
                PopulatePanel(panels);
        }

        public void Create3D()
        {
            DestroyHolder();    // the panes made before; a subclass's own parts (a bay's node) are kept and reused
            if (wall == null)
                return;
            UpdatePanels();

            holderGameobject = new GameObject("WindowPanes");
            holderTransform = holderGameobject.transform;
            holderTransform.SetParent(wall.transform.parent, false);
            holderTransform.localPosition = new Vector3(0, opening.bottom + opening.GetHeightOffset(), 0);
            holderTransform.localRotation = Quaternion.identity;
            holderGameobject.tag = "Window";

            OnCreate3D();
        }

        /// <summary>A pane between two storey-space points, the height of the opening.</summary>
        protected void CreatePanelChild(Vector3 start, Vector3 end)
        {
            var pane = Utils.CreateEmptyMeshObject("Pane", Walkthrough2D.WindowReference.sharedMaterial, holderTransform);
            pane.tag = "Window";
            var pTransform = pane.transform;
            Vector3 along = end - start;
            along.y = 0;
            pTransform.localPosition = new Vector3(start.x, 0, start.z);
            pTransform.localRotation = Quaternion.Euler(0, Utils.RadToDeg(-Mathf.Atan2(along.z, along.x)), 0);

            float length = along.magnitude, height = openingRect.height, half = THICKNESS_3D / 2f;
            var poly = new PolyMesh("Pane");
            Vector3[] c =
            {
                new Vector3(0, 0, -half), new Vector3(length, 0, -half), new Vector3(length, height, -half), new Vector3(0, height, -half),
                new Vector3(0, 0, half), new Vector3(length, 0, half), new Vector3(length, height, half), new Vector3(0, height, half)
            };
            poly.AddPolygon(new[] { c[0], c[3], c[2], c[1] });
            poly.AddPolygon(new[] { c[4], c[5], c[6], c[7] });
            poly.AddPolygon(new[] { c[3], c[7], c[6], c[2] });
            poly.AddPolygon(new[] { c[0], c[1], c[5], c[4] });
            poly.AddPolygon(new[] { c[0], c[4], c[7], c[3] });
            poly.AddPolygon(new[] { c[1], c[2], c[6], c[5] });
            poly.ApplyToObject(pane);

            if (addColliderPerPanel)
            {
                var box = pane.AddComponent<BoxCollider>();
                box.center = new Vector3(length / 2f, height / 2f, 0);
                box.size = new Vector3(length, height, THICKNESS_3D);
            }
        }

        public virtual void Destroy()
        {
            DestroyHolder();
        }

        void DestroyHolder()
        {
            if (holderGameobject != null)
                Object.Destroy(holderGameobject);
            holderGameobject = null;
            holderTransform = null;
        }

        protected abstract void PopulatePanel(List<Panel2D> panel);

        protected abstract void OnCreate3D();
    }
}
