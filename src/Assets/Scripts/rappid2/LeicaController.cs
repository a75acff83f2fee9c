/*
 * Opens the meter's port as a read-only file and reads it byte by byte on a background thread,
 * which cuts the bytes into lines and queues them. Update empties the queue on the main thread and
 * parses each line into a distance in metres and an inclination in degrees, so those fields and
 * their changed flags are written only there. When the thread stops (end of stream, a read error
 * or Disconnect), it clears isReading, and the next Update logs the loss and disconnects. Readers
 * poll the values and clear each flag with its setter once they have taken the value.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// Link to a Leica DISTO laser meter through its Bluetooth serial port (SPP), named by the setting LEICA_PORT
/// (player preference, else environment variable; by default COM3 on Windows, /dev/rfcomm0 elsewhere).
/// The meter sends each measurement as a line of Leica GSI words: word 31 is the distance, word 22 the
/// inclination. The last values are kept, each with a flag that a new one came (cleared by its reader).
/// </summary>
public class LeicaController : MonoBehaviour
{
    /// <summary>
    /// Used both as the player-preference key and as the environment variable name.
    /// </summary>
    private const string PORT_SETTING = "LEICA_PORT";
    /// <summary>
    /// Exact factor: one foot is 0.3048 m.
    /// </summary>
    private const float FEET_TO_METRES = 0.3048f;

    // the values that the dimension editor last took
    public double prevDistance;
    public double prevInclination;

    private double distance;
    private double inclination;
    private bool distanceChanged;
    private bool inclinationChanged;

    private Stream port;
    private Thread readThread;
    /// <summary>
    /// Shared by both threads: the reading thread checks it before each byte and clears it when it
    /// ends, and Update and Disconnect read or clear it on the main thread.
    /// </summary>
    private volatile bool isReading;
    /// <summary>
    /// Hands lines from the reading thread to Update without a lock.
    /// </summary>
    private readonly ConcurrentQueue<string> receivedLines = new ConcurrentQueue<string>();

    public bool IsConnected
    {
        get { return port != null; }
    }

    public bool Connect()
    {
        // A second Connect keeps the running link and starts no second thread.
        if (IsConnected)
        {
            return true;
        }

        string path = GetPortPath();
        try
        {
            // A buffer size of 1 turns off FileStream's own buffering, so each ReadByte goes to
            // the port.
            port = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Unable to connect to the Leica DISTO on " + path + ": " + e.Message);
            port = null;
            return false;
        }

        isReading = true;
        // A local copy, so the thread keeps the stream it was started with even after Disconnect
        // sets port to null.
        Stream stream = port;
        // A background thread does not keep the process alive at exit.
        readThread = new Thread(() => ReadLines(stream)) { IsBackground = true, Name = "LeicaController" };
        readThread.Start();
        return true;
    }

    public void Disconnect()
    {
        // Clearing the flag before disposing means a read that fails because the stream was closed
        // is not logged as an error.
        isReading = false;
        if (port != null)
        {
            try
            {
                port.Dispose();
            }
            catch (IOException)
            {
            }
            port = null;
        }
        readThread = null;
        // The last values are kept and only the flags are cleared, so nothing read before
        // disconnecting is reported as new.
        distanceChanged = inclinationChanged = false;
    }

    public double GetDistance()
    {
        return distance;
    }

    public double GetInclination()
    {
        return inclination;
    }

    public bool IsDistanceChanged()
    {
        return distanceChanged;
    }

    public void SetDistanceChanged(bool changed)
    {
        distanceChanged = changed;
    }

    public bool IsInclinationChanged()
    {
        return inclinationChanged;
    }

    public void SetInclinationChanged(bool changed)
    {
        inclinationChanged = changed;
    }

    private void Update()
    {
        string line;
        // Lines are parsed in arrival order, so within one frame a later measurement of the same
        // word overwrites an earlier one.
        while (receivedLines.TryDequeue(out line))
        {
            ReadMeasurement(line);
        }

        // Still connected, but the reading thread has stopped.
        if (IsConnected && !isReading)
        {
            Debug.LogWarning("Leica DISTO disconnected");
            Disconnect();
        }
    }

    private void OnDestroy()
    {
        Disconnect();
    }

    private static string GetPortPath()
    {
        // Lookup order: player preference, then environment variable, then the platform default;
        // an empty value falls through to the next.
        string port = PlayerPrefs.GetString(PORT_SETTING, "");
        if (string.IsNullOrEmpty(port))
        {
            port = Environment.GetEnvironmentVariable(PORT_SETTING);
        }

        bool isWindows = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
        if (string.IsNullOrEmpty(port))
        {
            port = isWindows ? "COM3" : "/dev/rfcomm0";
        }
        if (isWindows && port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
        {
            // Win32 device path, so "COM3" becomes \\.\COM3; a path given with the prefix already
            // does not start with COM and is kept as is.
            port = @"\\.\" + port;
        }
        return port;
    }

    // on the reading thread: the port's lines, until it closes
    private void ReadLines(Stream stream)
    {
        StringBuilder line = new StringBuilder();
        try
        {
            int b;
            while (isReading && (b = stream.ReadByte()) >= 0)
            {
                // CR or LF ends a line; the second byte of a CRLF pair finds an empty line and is
                // skipped, so no empty line is queued.
                if (b == '\r' || b == '\n')
                {
                    if (line.Length > 0)
                    {
                        receivedLines.Enqueue(line.ToString());
                        line.Length = 0;
                    }
                }
                else
                {
                    // Each byte becomes one char, which suits the ASCII text of GSI words.
                    line.Append((char)b);
                }
            }
        }
        catch (Exception e)
        {
            if (isReading)
            {
                Debug.LogWarning("Leica DISTO read failed: " + e.Message);
            }
        }
        // Also reached when ReadByte returns -1 at end of stream, which Update then treats as a
        // disconnection.
        isReading = false;
    }

    // A GSI word: word index (2), information (4, the last one the unit), sign, value; GSI-16 words start with '*'.
    private void ReadMeasurement(string line)
    {
        // '*' is a separator too, so the GSI-16 marker is dropped and every word starts with its
        // index.
        foreach (string each in line.Split(new[] { ' ', '*', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            long value;
            // At least 8 characters: index, information, sign and one digit. NumberStyles.None
            // accepts digits only; a value too long for a long fails to parse and the word is
            // skipped.
            if (each.Length < 8 || (each[6] != '+' && each[6] != '-') ||
                !long.TryParse(each.Substring(7), NumberStyles.None, CultureInfo.InvariantCulture, out value))
            {
                continue;
            }
            if (each[6] == '-')
            {
                value = -value;
            }

            // Example: "31..08+00012345" gives index 31, unit '8' and value 12345, so ToMetres
            // returns 0.12345. Words with other indices are ignored.
            string wordIndex = each.Substring(0, 2);
            char unit = each[5];
            if (wordIndex == "31")
            {
                distance = ToMetres(value, unit);
                distanceChanged = true;
            }
            else if (wordIndex == "22")
            {
                inclination = ToDegrees(value, unit);
                inclinationChanged = true;
            }
        }
    }

    private static double ToMetres(long value, char unit)
    {
        switch (unit)
        {
            // Example: unit '1' and value 1000 give 1.0 × 0.3048 = 0.3048 m; an unknown unit
            // divides by 1000.
            case '1': return value / 1000.0 * FEET_TO_METRES;
            case '6': return value / 10000.0;
            case '7': return value / 10000.0 * FEET_TO_METRES;
            case '8': return value / 100000.0;
            default: return value / 1000.0;
        }
    }

    /// <summary>
    /// Examples: unit '2' and value 10000000 give 100 × 0.9 = 90°; unit '5' and value 160000 give
    /// 1600 × 360 / 6400 = 90°.
    /// </summary>
    private static double ToDegrees(long value, char unit)
    {
        switch (unit)
        {
            case '2': return value / 100000.0 * 0.9;                // gon
            case '5': return value / 100.0 * 360.0 / 6400.0;        // mil
            default: return value / 100000.0;                       // decimal degrees
        }
    }
}
