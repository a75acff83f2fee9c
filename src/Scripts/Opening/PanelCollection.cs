using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Opening generator layout
/// 
/// Open as a collection of panels
/// </summary>
public class PanelCollection
{
    //List of all elements in our opening (DOOR/WINDOW) - MainPanel, OtherPanel (Update to this list when we add new elements)
    private List<Panel> panels;
    private Door _doorData;

    public PanelCollection()
    {
        panels = new List<Panel>();
    }

    public Door DoorData
    {
        get
        {
            return _doorData;
        }
        set
        {
            _doorData = value;
            foreach (Panel item in panels)
            {
                item.SetPanelInfo(_doorData);
            }
        }
    }

    /// <summary>
    /// Evaluate panel direction
    /// </summary>
    /// <param name="panel"></param>
    private void EvaluatePanelDirection(Panel panel, int side, int panelIndex)
    {
        float multiplier = 1;
        if (side == 0)
        {
            multiplier = 1;
        }
        else
        {
            multiplier = -1;
        }

        //Swing Flip
        if (DoorData.swingLeft)
        {
            multiplier = -multiplier;
        }

        bool elementsRotate = (DoorData.type == Door.Type.Bifold || DoorData.type == Door.Type.BifoldCentral);
        bool isElementEven = panelIndex != 0 && (panelIndex % 2 == 0);

        //Any even elements needs to flip
        if (elementsRotate && isElementEven)
        {
            multiplier = -multiplier;
        }

        panel.ColliderOffsetDirection = multiplier;
    }

    public List<Panel> GetPanels()
    {
        return panels;
    }

    /// <summary>
    /// Update list of all panels
    /// </summary>
    public void SetupPanels(Transform root)
    {
        for (int side = 0; side < 2; side++)
        {
            string panelType = Door.GetPanelNamePrefix(side);

            int panelCount = 1;
            Transform panel = root;
            while (true)
            {
                panel = panel.Find(panelType + panelCount);

                if (panel == null)
                    break;

                /*
                 * PANEL -> POSETION PARENT -> ROTATION PARENT
                 */
                Panel panelComponent = panel.GetChild(0).GetChild(0).GetComponent<Panel>();
                if (panelComponent == null)
                {
                    Debug.LogError("NO PANEL ATTACHED!");
                }
                else
                {
                    panels.Add(panelComponent);
                    EvaluatePanelDirection(panelComponent, side, panelCount);
                }

                panelCount++;
            }
        }
    }

    public void ClearPanels()
    {
        panels.Clear();
    }

    public void Add(Panel panel)
    {
        panel.SetPanelInfo(_doorData);
        panels.Add(panel);
    }

    public bool HasCollision
    {
        get
        {
            foreach (var panel in panels)
            {
                if (panel.HasCollision)
                    return true;
            }
            return false;
        }
    }
    public void Open()
    {
        foreach (Panel panel in panels)
            panel.SetupForOpeningState();
    }

    /// <summary>
    /// Reset all panels to default and reset the state to NONE
    /// </summary>
    public void Reset()
    {
        foreach (Panel panel in panels)
            panel.ResetForNewCollision();
    }

    /// <summary>
    /// When finished animating, do a final reset without affecting state
    /// </summary>
    public void DoFinishedState()
    {
        foreach (Panel panel in panels)
            panel.ResetForFinishedState();
    }

    public void Close()
    {
        foreach (Panel panel in panels)
            panel.SetupForClosingState();
    }
}
