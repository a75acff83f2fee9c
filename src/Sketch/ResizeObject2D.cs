/*
 * Plain data holders: an edge resize widget with its drag direction, 2D handle, 3D object and
 * followed layer, and a component holding an array of them plus a source-modified reference.
 */
using UnityEngine;
using V3 = UnityEngine.Vector3;

namespace Walkthrough2D.Sketch
{
	public class ResizeEdgeWidget
    {
		public V3 dragDirection;
		public HandleWidget createdWidget;
		public GameObject widget3D;
		public Transform followedLayer;
    }

	public class ResizableEdges : BaseComponent
    {
		public ResizeEdgeWidget[] widgetEdges;

		public IsSourceModified sourceModified;
	}
}
