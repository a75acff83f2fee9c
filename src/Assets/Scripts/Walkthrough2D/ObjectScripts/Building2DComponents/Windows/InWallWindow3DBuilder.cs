/*
 * Divides a window's opening into equal-width panels along its wall and converts each panel's edge
 * points from parametric to storey space. OnCreate3D then builds one 3D child from each stored
 * panel line.
 */
using System.Collections.Generic;
using Tango_AR_3D_Space_Plotter;
using UnityEngine;

public sealed class InWallWindow3DBuilder : Window3DBuilder
{
    protected override void PopulatePanel(List<Panel2D> panel)
    {
        // The automatic pane count applies only to curved walls with auto panes enabled; otherwise
        // the metadata count is used.
        int panelCount = window != null && window.mAutoPanes && window.opening.wall.IsCurved() ? window.ComputeAutoPanelCount():
            metadata.panelCount;
        float panelWidth = openingRect.width / panelCount;
        float panelWidthHalf = panelWidth / 2f;

        var rel = Vector3.zero;
        rel.y = openingRect.y + openingRect.height / 2f;
        rel.z = opening.wall.IsCurved() ? 0 : opening.wall.MidRadius();
        for (int j = 1; j <= panelCount; j++)
        {
            // Panel centre, measured from the opening start; e.g. width 3 with 3 panels gives
            // centres 0.5, 1.5 and 2.5.
            float width = panelWidth * j - panelWidthHalf;
            var wall = opening.wall;
            rel.x = opening.startDist + width;

            wall.ParametricToStoreySpace(rel);

            var p1 = rel;
            p1.x -= panelWidthHalf;
            p1 = wall.ParametricToStoreySpace(p1);

            var p2 = rel;
            p2.x += panelWidthHalf;
            p2 = wall.ParametricToStoreySpace(p2);
            panel.Add(new Panel2D(p1, p2));
        }
    }

    protected override void OnCreate3D()
    {
        foreach (var panel in window.panels)
        {
            CreatePanelChild(panel.line.startPt, panel.line.endPt);
        }
    }
}
