/*
 * Reads prefixed options from the process command line into one scene-persistent component that
 * other code queries through its read-only properties. Callers reach it through instance and must
 * call ParseArguments before reading the values; until then the strings are null and both sizes
 * are zero.
 */
using System;
using UnityEngine;

public class CommandLineHandler : MonoBehaviour
{
    private static CommandLineHandler _instance;
    public static CommandLineHandler instance
    {
        get
        {
            // Reuses a handler already in the scene before creating a new GameObject, so the
            // getter makes a handler only when none can be found.
            if (_instance == null)
            {
                _instance = FindObjectOfType<CommandLineHandler>();

                if ( _instance == null )
                {
                    GameObject go = new GameObject("CommandLineHandler");
                    _instance = go.AddComponent<CommandLineHandler>();
                }
            }

            return _instance;
        }
    }
    /// <summary>
    /// Each prefix includes the equals sign, and an argument matching none of them is ignored.
    /// </summary>
    private const string sourcePathArgID = "-source=";
    private const string outputPathArgID = "-output=";
    private const string sketchArgID = "-sketchID=";
    private const string resolutionWidthArgID = "-width=";
    private const string resolutionHeightArgID = "-height=";

    private string _sourcePath;
    private string _outputPath;
    private string _sketchID;
    private int _defaultWidth;
    private int _defaultHeight;
    /// <summary>
    /// True only when a non-empty -source= value was given; the other options do not count.
    /// </summary>
    public bool hasCommanLineParameter
    {
        get
        {
            return !string.IsNullOrEmpty(_sourcePath);
        }
    }

    public string sourcePath {  get { return _sourcePath; } }
    public string outputPath {  get { return _outputPath; } }
    public string sketchID {  get { return _sketchID; } }
    public int defaultHeight { get { return _defaultHeight; } }
    public int defaultWidth { get { return _defaultWidth; } }

    private void Awake()
    {
        // Keeps the parsed values alive across scene loads.
        DontDestroyOnLoad(this.gameObject);
    }

    public void ParseArguments()
    {
        ParseCommandLineArguments();
    }

    void ParseCommandLineArguments()
    {
        string[] args = Environment.GetCommandLineArgs();
        // The current screen resolution is the fallback when -width= or -height= is absent.
        _defaultHeight = Screen.currentResolution.height;
        _defaultWidth = Screen.currentResolution.width;
        // A repeated option overwrites the earlier value, so the last occurrence wins.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith(sourcePathArgID))
            {
                var value = args[i].Replace(sourcePathArgID, "");
                _sourcePath = value;
            }

            else if (args[i].StartsWith(outputPathArgID))
            {
                var value = args[i].Replace(outputPathArgID, "");
                _outputPath = value;
            }

            else if (args[i].StartsWith(sketchArgID))
            {
                var value = args[i].Replace(sketchArgID, "");
                _sketchID = value;
            }

            else if (args[i].StartsWith(resolutionWidthArgID))
            {
                var value = args[i].Replace(resolutionWidthArgID, "");
                // TryParse writes 0 on failure, so -width=abc sets the width to 0 rather than
                // keeping the screen default.
                int.TryParse(value, out _defaultWidth);
            }

            else if (args[i].StartsWith(resolutionHeightArgID))
            {
                var value = args[i].Replace(resolutionHeightArgID, "");
                int.TryParse(value, out _defaultHeight); 
            }
        }
    }

}
