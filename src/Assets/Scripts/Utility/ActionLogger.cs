/*
 * Records user actions with the whole number of seconds since the component began updating. On
 * application quit it writes them to a text file, with the build version as the first line.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;

public class ActionLogger : MonoBehaviour
{
    #region Singleton
    private static ActionLogger _instance;
    /// <summary>
    /// Resolved through CameraController.self.actionLogger.
    /// </summary>
    public static ActionLogger instance { get { return CameraController.self.actionLogger; } }
    #endregion

    private Queue<ActionLog> logs = new Queue<ActionLog>();
    float recordedSecond;
    /// <summary>
    /// Truncated toward zero, so 2.9 seconds logs as 2.
    /// </summary>
    public int elapsedSecond
    {
        get { return (int)recordedSecond; }
    }

    public void AddAction(string actionName, params KeyValuePair<string, string>[] parameters)
    {
        string parameter = "";
        foreach (KeyValuePair<string, string> kvp in parameters)
        {
            // Each pair becomes "key:value , ", and the final separator is kept; with no pairs the
            // parameters are empty.
            parameter += kvp.Key + ":" + kvp.Value + " , ";
        }
        AddAction(actionName, parameter);
    }

    public void AddAction(string actionName, string parameters = "")
    {
        ActionLog log = new ActionLog();
        log.time = elapsedSecond;
        log.name = actionName;
        log.parameters = parameters;

        logs.Enqueue(log); // Add new performedActions
        Debug.LogError(log.ToString());
    }

    private void Update()
    {
        //  Recored Elaspsed Seconds
        recordedSecond += Time.deltaTime;
    }

    void OnApplicationQuit()
    {
        //Write all the actions into log file and store in local device

        string toWrite = "BuildVersion: " + AppVersion.asString;
        while (logs.Count > 0)
        {
            toWrite += "\n" + logs.Dequeue().ToString();
        }
        // Overwrites a file named after the persistentDataPath folder, inside that folder.
        // Example: folder "Data" gives Data/Data.txt.
        File.WriteAllText(Path.Combine(Application.persistentDataPath, Path.GetFileName(Application.persistentDataPath) + ".txt"), toWrite);
        Debug.Log(toWrite);
    }

    private class ActionLog
    {
        public override string ToString()
        {
            return string.Format("{0} - {1} - {2}", time, name, parameters);
        }
        public string name;
        public string parameters;
        public int time;
    }
}
