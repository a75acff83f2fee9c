/*
 * AreaType holds the display settings of one kind of area and forces fixed alpha values whenever
 * its fill or line colour is set. AreaPortalData rebuilds the static areaTypes array from the user
 * preferences sorted by orderId and resets the area groups. It then reselects the previously
 * selected group by name if it is found, and refreshes the side bar when area mode is on.
 */
using System.Linq;
using UnityEngine;

namespace Walkthrough2D.AreaModule
{
    public class AreaType
    {
        public const float defaultFillAlpha = 0.97f;
        public const float defaultLineAlpha = 0.5f;
        public string areaName;
        public MeasurementType measurementType;
        public string description;
        public int conflictIndex;
        public Color fillColor;
        public FillShading fillShading;
        public Color lineColor;
        public float linePixelThickness;
        public MaterialReference fillMaterialRef;
        public int orderId;

        public AreaType()
        {
            fillMaterialRef = new MaterialReference();
            SetFill(UITheme.scene_widgets.color, "None");
        }

        public void SetFill(Color color, string fillName)
        {
            fillColor = color;
            // Example: a colour with alpha 0.2 is stored with alpha 0.97, and that colour goes
            // into the material reference.
            fillColor.a = defaultFillAlpha;
            fillShading = new FillShading(fillName);
            fillMaterialRef.Set(fillShading.GetMaterialId(), fillColor, Color.black, fillShading.angle);
        }

        public void SetLineColor(Color color)
        {
            lineColor = color;
            lineColor.a = defaultLineAlpha;
        }
    }

    public static class AreaPortalData
    {
        public static AreaType[] areaTypes { get; private set; }

        public static void InitializeFromUserPreference()
        {
            // The name is captured before Reset so that the same group can be looked up again
            // afterwards.
            string name = null;
            if(MainSystem.areaGroups.selected != null)
            {
                name = MainSystem.areaGroups.selected.areaName;
            }
            
            if (CameraController.self.areaMode)
            {
                MainSystem.area2D.DeselectAllGroups();
            }
            // Sorting by orderId makes the index order of areaTypes follow it.
            var prefs = MainSystem.userPrefs.areaTypes.ToList().OrderBy(o => o.orderId).ToArray();
            areaTypes = new AreaType[prefs.Length];
            int index = 0;

            foreach (var pref in prefs)
            {
                areaTypes[index] = pref.model;
                index++;
            }

            MainSystem.areaGroups.Reset();
            AreaGroup group = MainSystem.areaGroups.FindGroup(name);
            if (group != null)
            {
                MainSystem.areaGroups.SetSelectedGroup(group);
            }

            if (CameraController.self.areaMode)
            {
                MainSystem.area2D.sideBar.ShowAreaTree();
            }
        }


    }
}
