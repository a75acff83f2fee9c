/*
 * Renders a window's fill mesh with the shared materials of the "Window" resource prefab and
 * parents it to the window so it follows it. It adds no panels.
 */
using Tango_AR_3D_Space_Plotter;
using UnityEngine;
using System.Collections.Generic;
using Walkthrough2D;

public class OpeningFiller3DBuilder : Window3DBuilder
{
    Material[] sharedMaterials;

    public OpeningFiller3DBuilder() : base()
    {
        // The prefab must exist and carry a MeshRenderer, or this constructor throws.
        var normalWindow = Resources.Load<GameObject>("Window");

        sharedMaterials = normalWindow.GetComponent<MeshRenderer>().sharedMaterials;
    }
    protected override void PopulatePanel(List<Panel2D> panel)
    {
    }
    protected override void OnCreate3D()
    {
        var renderer = holderGameobject.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = sharedMaterials;

        holderGameobject.AddComponent<MeshFilter>();

        Utils.SetObjectMesh(holderGameobject, window.fill);
        Walkthrough2D.W2DUtils.SetParentAndFollow(holderGameobject.transform, window.transform);
        // This is reset after parenting so the fill takes the window's orientation.
        holderGameobject.transform.localRotation = Quaternion.identity;
    }
}
