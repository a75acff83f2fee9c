/*
 * Builds SimpleJSON trees for the area table of the previewed storeys and for the export outcome,
 * and writes each as a file under ScreenshotHandler.EXPORTED_PATH. The area export stores the path
 * it wrote in exportFilePath. The status export then adds that path as areaFile, so the area file
 * has to be written first for the status to name it.
 */
using System;
using System.IO;
using SimpleJSON;
using UnityEngine;
using Walkthrough2D.AreaModule;

/// <summary>
/// Writes the area calculation of the previewed storeys (per area layer and group, in m²), and the export status, as JSON
/// beside the exported images (the command line's output folder, or Scenes/Export/&lt;scene&gt;/).
/// </summary>
public static class JSONExporter
{
    public const string AREA_FILE_NAME = "AreaCalculation.json";
    public const string STATUS_FILE_NAME = "ExportStatus.json";

    /// <summary>
    /// Stays null until an area export succeeds, and then keeps the last path written.
    /// </summary>
    public static string exportFilePath { get; private set; }

    public static void ExportJSONAreaCalculation()
    {
        var cc = CameraController.self;
        var preview = cc.preview.structure;
        var shownAreas = AreasInStoreys.FindFrom(preview.storeyStructures);

        JSONObject root = new JSONObject();
        root["scene"] = cc.sceneName;
        root["sketchID"] = cc.commandLineHandler != null ? cc.commandLineHandler.sketchID : null;
        root["date"] = DateTime.UtcNow.ToString("o");
        root["unit"] = "m2";

        JSONArray layers = new JSONArray();
        foreach (var layer in shownAreas.showableLayers)
        {
            JSONObject layerNode = new JSONObject();
            layerNode["name"] = layer.shownName;

            var areas = shownAreas.GetAreasToShow(layer.shownName);
            JSONArray areaNodes = new JSONArray();
            foreach (var area in areas)
            {
                JSONObject areaNode = new JSONObject();
                areaNode["name"] = area.sourceArea != null ? area.sourceArea.areaName : null;
                // Math.Round rounds half to even, so 12.3456 gives 12.35 and an exact 2.125 gives
                // 2.12.
                areaNode["area"] = Round(area.totalArea);
                areaNodes.Add(areaNode);
            }
            layerNode["areas"] = areaNodes;
            // The total is rounded on its own rather than summed from the rounded areas, so it can
            // differ from their sum by about a hundredth.
            layerNode["total"] = Round(FilteredArea.GetTotal(areas).metricValue);
            layers.Add(layerNode);
        }
        root["layers"] = layers;

        exportFilePath = Write(AREA_FILE_NAME, root);
    }

    public static void ExportJSONStatus(bool success)
    {
        var cc = CameraController.self;

        JSONObject root = new JSONObject();
        root["scene"] = cc.sceneName;
        root["sketchID"] = cc.commandLineHandler != null ? cc.commandLineHandler.sketchID : null;
        root["success"] = success;
        root["date"] = DateTime.UtcNow.ToString("o");
        if (!string.IsNullOrEmpty(exportFilePath))
        {
            root["areaFile"] = exportFilePath;
        }

        Write(STATUS_FILE_NAME, root);
    }

    static float Round(float value)
    {
        return (float)Math.Round(value, 2);
    }

    static string Write(string fileName, JSONNode node)
    {
        string folder = ScreenshotHandler.EXPORTED_PATH;
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, fileName);
        // WriteAllText replaces any earlier file of that name. An IO exception reaches the caller
        // before exportFilePath is set.
        File.WriteAllText(path, node.ToString());
        Debug.Log("Exported " + path);
        return path;
    }
}
