/*
 * Static helpers used across the program. They cover logging to the Unity console and a text file,
 * text dumps of polygons and meshes, cursor-based string scanning and parsing, deferred calls
 * through coroutines, bit-flag and modular arithmetic, interpolation, matrix decomposition,
 * removal of redundant polygon points, and conversion between 3D points and their xz-plane 2D
 * form. All logging funnels into LogToFile, which finds its folder once, keeps it in a static
 * field, truncates the file on the first write of a run and appends after that. LogUpdate and
 * LogUpdateOverview read flags on CameraController.self, so that controller must exist before they
 * are called. The Read methods share a position passed by ref, and each one moves it past what it
 * consumed.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

using Path = System.IO.Path;

// Utils is a debug handling tool: all methods are static and can generally be called from anywhere. The methods are somewhat independent of one-another.
public static partial class Utils
{
	// default number of subdivs for a full circle
	public const float defaultFullCircleSubdivs = 64;

	// minimum number of subdivs to get a pseudo circle
	public const int defaultMinSubdivs = 5;

	/// <summary>
	/// Default tolerance for Sign, Ratio(float) and FixDegeneracies. With 0.001, a value of 0.0005
	/// counts as zero in Sign.
	/// </summary>
	public const float mmEps = 0.001f;

	// invalid indexes returned by some methods
	public const int INVALID_INDEX = -1;

	// constants to make code a little easier to read
	public const int X_AXIS = 0;
	public const int Y_AXIS = 1;
	public const int Z_AXIS = 2;

	// log file state of LogToFile and the frame last logged by LogUpdate
	static string logFile = null;
	/// <summary>
	/// Stays false until the first write attempt. The first StreamWriter of a run therefore
	/// overwrites any earlier file, and every later one appends.
	/// </summary>
	static bool logAppend = false;
	/// <summary>
	/// -1 never equals Time.frameCount, so the first LogUpdate or LogUpdateOverview of a run writes
	/// a frame banner.
	/// </summary>
	static int lastUpdateFrame = -1;

	// index of the hole being inserted, for debugging the hole cutting
	public static int debugHoleIndex = 0;

	// displays a simple message to the user for a given time
    public static void Notify(string message, float time = -1)
    {
        NotificationController.ShowWithInfoIcon(message, time);
    }

	// write to the log file
    public static void LogToFile(string msg)
    {
        // The folder is resolved only while logFile is null, and once it is set later calls go
        // straight to writing. If no folder exists, logFile stays null, the call returns without
        // writing, and the lookup is tried again on the next call.
        if (logFile == null)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                // On iPhone the public documents path is used, but only if that folder already
                // exists. Nothing here creates it.
                logFile = GetPublicPath();
                if (!Directory.Exists(logFile))
                {
                    logFile = null;
                }
            }
            else
            {
                logFile = "C:/Temp";
                if (!Directory.Exists(logFile))
                {
                    logFile = null;
                }
            }
            if (logFile == null)
            {
                return;
            }
            // From here on logFile holds the full file path, so the console line below is printed
            // only once per run.
            logFile += "/DebugUnity.txt";
            Debug.Log("Logging to " + logFile);
        }
        // sometimes the app crashed due to usage of the file on iPhone.
        // use try to prevent crash
        StreamWriter sw = null;
        try
        {
            // A new writer opens and closes the file on every call, so each line is on disk as
            // soon as the call returns. Passing logAppend as false truncates the file.
            sw = new StreamWriter(logFile, logAppend);
            if (sw != null)
            {
                // Inside a multiplayer room, each file line is prefixed with the local player's ID
                // so logs from several clients can be told apart. The console copy written by Log
                // is not prefixed.
                if (Multiplayer.isInRoom)
                {
                    msg = PhotonNetwork.player.ID.ToString() + ": " + msg;
                }
                // Embedded newlines are written as CRLF pairs, so multi-line messages break
                // correctly in the file.
                sw.WriteLine(msg.Replace("\n", "\r\n"));
            }
        }
        catch (Exception e)
        {
            // Failures go to the console only. The message is lost from the file and the exception
            // is not passed to the caller.
            Debug.LogError("Failed to load " + logFile);
            Debug.LogError(e);
        }
        finally
        {
            if (sw != null)
            {
                sw.Dispose();
            }
        }
        // This is set even after a failed write, so a later successful write appends instead of
        // truncating.
        logAppend = true;
    }

    /// <summary>
    /// Writes to the file first, then to the console. LogWarning and LogError add their WARNING or
    /// ERROR prefix to the file copy only.
    /// </summary>
    public static void Log(string msg)
    {
        LogToFile(msg);
        Debug.Log(msg);
    }

    public static void LogWarning(string msg)
    {
        LogToFile("WARNING: " + msg);
        Debug.LogWarning(msg);
    }

    public static void LogError(string msg)
    {
        LogToFile("ERROR: " + msg);
        Debug.LogError(msg);
    }

    /// <summary>
    /// Reports a failed test as an error instead of throwing, so execution carries on. A null
    /// message is replaced with a fixed text.
    /// </summary>
    public static void LogAssert(bool test, string msg = null)
    {
        if (!test)
        {
			if (msg == null) msg = "LogAssert failed";
            LogError(msg);
        }
    }

    public static void Assert(bool test, string msg = null)
    {
        // maybe we shouldn't have asserts in release builds
    }

	// returns true if we've already logged this frame..useful for debugging
    public static bool HasLoggedUpdateThisFrame()
    {
        return Time.frameCount == lastUpdateFrame;
    }

    /// <summary>
    /// Runs its body once per frame. The first LogUpdate or LogUpdateOverview call of a frame
    /// records the frame, writes a banner and notes whether the camera is inside its LateUpdate.
    /// </summary>
    static void PreLogUpdate()
    {
        if (Time.frameCount != lastUpdateFrame)
        {
            // Recorded before the banner is logged. The nested LogUpdateOverview call below calls
            // back into this method, finds the frame already marked and returns, so there is no
            // recursion.
            lastUpdateFrame = Time.frameCount;
            // The leading and trailing newlines become blank lines around the banner in the file.
            Log("\n===============");
            Log("Frame " + Time.frameCount);
            Log("===============\n");
            if (CameraController.self.isInLateUpdate)
            {
                LogUpdateOverview("==== Start of LateUpdate() ====");
            }
            else
            {
                LogUpdateOverview("==== OUTSIDE OF LateUpdate() ====");
            }
        }
    }

	// log if we are logging updates..can be turned on from the CameraController
    public static void LogUpdate(string msg)
    {
        // Detail lines depend only on logUpdates. CameraController.self must be set, or this line
        // throws.
        if (CameraController.self.logUpdates)
        {
            PreLogUpdate();
            Log(msg);
        }
    }

	// log the overall updates at the start of LateUpdates
    public static void LogUpdateOverview(string msg)
    {
        // Either flag enables overview lines, so switching on logUpdates also brings in the
        // overview.
        if (CameraController.self.logUpdateOverview || CameraController.self.logUpdates)
        {
            PreLogUpdate();
            Log(msg);
        }
    }

    // logging test functions
    
    public static void LogPolygon(Vector2[] poly, string title = null, string format = null)
    {
        if (String.IsNullOrEmpty(title))
        {
            title = "  ";
        }
        else
        {
            title += ": ";
        }
        Log(title + poly.Length + "-gon");
        // The "f3" format prints three decimals per component, such as (1.000, 0.500).
        if (format == null) format = "f3";
        for (int i = 0; i < poly.Length; i++)
        {
            Log("    " + i + ": " + poly[i].ToString(format));
        }
    }

    public static void LogPolygon(Vector3[] poly, string title = null, string format = null)
    {
        if (String.IsNullOrEmpty(title))
        {
            title = "  ";
        }
        else
        {
            title += ": ";
        }
        // A null array logs a "null polygon" line instead of a point count.
        if (poly == null)
        {
            Log(title + "null polygon");
            return;
        }
        Log(title + poly.Length + "-gon");
        if (format == null) format = "f3";
        for (int i = 0; i < poly.Length; i++)
        {
            Log("    " + i + ": " + poly[i].ToString(format));
        }
    }


    public static void LogPolygon(LinkedList<Vector2> poly, string title = null, string format = null)
    {
        if (String.IsNullOrEmpty(title))
        {
            title = "  ";
        }
        else
        {
            title += ": ";
        }
        Log(title + poly.Count + "-gon");
        if (format == null) format = "f3";
        // Walks the linked list node by node, keeping a separate counter so entries are numbered
        // like the array overloads.
        LinkedListNode<Vector2> node = poly.First;
        int i = 0;
        while (node != null)
        {
            Log("    " + i + ": " + node.Value.ToString(format));
            node = node.Next;
            i++;
        }
    }

    public static void LogPolygon(LinkedList<Vector3> poly, string title = null, string format = null)
    {
        if (String.IsNullOrEmpty(title))
        {
            title = "  ";
        }
        else
        {
            title += ": ";
        }
        Log(title + poly.Count + "-gon");
        if (format == null) format = "f3";
        LinkedListNode<Vector3> node = poly.First;
        int i = 0;
        while (node != null)
        {
            Log("    " + i + ": " + node.Value.ToString(format));
            node = node.Next;
            i++;
        }
    }

    /// <summary>
    /// Each entry shows pt and, when isUsed is set, the word "used". Unused points end with a bare
    /// comma.
    /// </summary>
    public static void LogPolygon(PolygonPt[] poly, string title = null, string format = null)
    {
        if (String.IsNullOrEmpty(title))
        {
            title = "  ";
        }
        else
        {
            title += ": ";
        }
        if (poly == null)
        {
            Log(title + "null polygon");
            return;
        }
        Log(title + poly.Length + "-gon");
        if (format == null) format = "f3";
        for (int i = 0; i < poly.Length; i++)
        {
            Log("    " + i + ": " + poly[i].pt.ToString(format) + ", " + (poly[i].isUsed ? "used" : ""));
        }
    }

    public static void LogPolygon(LinkedList<PolygonPt> poly, string title = null, string format = null)
    {
        if (String.IsNullOrEmpty(title))
        {
            title = "  ";
        }
        else
        {
            title += ": ";
        }
        if (poly == null)
        {
            Log(title + "null polygon");
            return;
        }
        Log(title + poly.Count + "-gon");
        if (format == null) format = "f3";
        LinkedListNode<PolygonPt> node = poly.First;
        int i = 0;
        while (node != null)
        {
            // Uses the same line layout as the PolygonPt array overload, so the two can be
            // compared line by line.
            Log("    " + i + ": " + node.Value.pt.ToString(format) + ", " + (node.Value.isUsed ? "used" : ""));
            node = node.Next;
            i++;
        }
    }

    /// <summary>
    /// The header uses a one-space title when none is given. Each polygon is then logged without a
    /// title, so its own header starts with the two-space indent.
    /// </summary>
    public static void LogPolygons(List<LinkedList<Vector2>> polys, string title = null, string format = null)
    {
        if (String.IsNullOrEmpty(title))
        {
            title = " ";
        }
        else
        {
            title += ": ";
        }
        Log(title + polys.Count + " polygons");
        for (int i = 0; i < polys.Count; i++)
        {
            LogPolygon(polys[i], null, format);
        }
    }

	// doesn't unload if the CameraController indicates no cleanup is allowed
    public static AsyncOperation UnloadUnusedAssets()
    {
        // When cleanup is disabled, callers get null instead of an operation. Code that reads
        // isDone or progress must handle null.
        if (CameraController.self.enableAutoCleanup)
        {
            return Resources.UnloadUnusedAssets();
        }
        else
        {
            return null;
        }
    }
    // checks if the path is local
    internal static bool IsLocalPath(string path)
    {
        // The path is parsed as an absolute URI, and anything whose string form starts with "http"
        // (https included) counts as remote; an absolute file path becomes a file URI and counts
        // as local. A relative path makes new Uri throw UriFormatException.
        return !(new Uri(path)).ToString().StartsWith("http");
    }

    public static void LogPolygons(List<LinkedList<Vector3>> polys, string title = null, string format = null)
    {
        if (String.IsNullOrEmpty(title))
        {
            title = " ";
        }
        else
        {
            title += ": ";
        }
        Log(title + polys.Count + " polygons");
        for (int i = 0; i < polys.Count; i++)
        {
            LogPolygon(polys[i], null, format);
        }
    }

    public static void LogPolygons(List<LinkedList<PolygonPt>> polys, string title = null, string format = null)
    {
        if (String.IsNullOrEmpty(title))
        {
            title = " ";
        }
        else
        {
            title += ": ";
        }
        Log(title + polys.Count + " polygons");
        for (int i = 0; i < polys.Count; i++)
        {
            LogPolygon(polys[i], null, format);
        }
    }

    /// <summary>
    /// Writes to the file only, not the console. When full is false, only the summary line is
    /// written.
    /// </summary>
    public static void LogMesh(Mesh mesh, bool full = false, Transform transform = null, string format = "f3")
    {
        Vector3[] verts = mesh.vertices;
        // The triangle count is the index count of all submeshes together divided by three.
        LogToFile("Mesh '" + mesh.name + "', " + verts.Length + " verts, " +
                mesh.triangles.Length / 3 + " tris, " + mesh.subMeshCount + " subMeshes");
        if (!full)
        {
            return;
        }
        LogToFile(" Vertices:");
        for (int i = 0; i < verts.Length; i++)
        {
            string str = "  V" + i + ": " + verts[i].ToString(format);
            // The length checks leave out normals or UVs for vertices the mesh supplies none for.
            // Each access to these properties returns a copy of the array.
            if (mesh.normals != null && i < mesh.normals.Length)
            {
                str += ", N " + mesh.normals[i].ToString(format);
            }
            if (mesh.uv != null && i < mesh.uv.Length)
            {
                str += ", UV " + mesh.uv[i].ToString(format);
            }
            if (transform != null)
            {
                // The world position comes from the given transform, so it is meaningful only when
                // that transform carries this mesh.
                str += ", World " + transform.TransformPoint(verts[i]).ToString(format);
            }
            LogToFile(str);
        }
        LogToFile(" Triangles:");
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            LogToFile(" SubMesh " + s + ":");
            int[] indices = mesh.GetTriangles(s);
            // Indices come in groups of three. The T label is the offset of a triangle's first
            // index, so labels run T0, T3, T6 and so on.
            for (int tri = 0; tri < indices.Length; tri += 3)
            {
                LogToFile("  " + s + "-T" + tri + ": (" +
                            indices[tri] + ", " +
                            indices[tri + 1] + ", " +
                            indices[tri + 2] + ")");
            }
        }
    }

    /// <summary>
    /// Logs the object's positions and bounding box first. If GetObjectMesh returns null it stops
    /// there; otherwise it adds total and mesh bounds, then the mesh dump, with the object's
    /// transform used for world positions.
    /// </summary>
    public static void LogMesh(string title, GameObject obj, bool full = false, string format = "f3")
    {
        if (String.IsNullOrEmpty(title))
        {
            title = "Obj";
        }
        LogToFile(title + ": " + obj.name + ", locPos " +
            obj.transform.localPosition.ToString(format) + ", pos " +
            obj.transform.position.ToString(format));
        Vector3 min;
        Vector3 max;
        GetBBox(obj, out min, out max);
        LogToFile("  BBox   Min " + min.ToString(format));
        LogToFile("  BBox   Max " + max.ToString(format));
        Mesh mesh = GetObjectMesh(obj, false);
        if (mesh == null)
        {
            return;
        }
        GetTotalBounds(out min, out max, obj.transform, null);
        LogToFile("  Total  Min " + min.ToString(format));
        LogToFile("  Total  Max " + max.ToString(format));

        Bounds mb = GetMeshBounds(obj);
        LogToFile("  Centre " + mb.center.ToString(format));
        LogToFile("  Size " + mb.size.ToString(format));
        LogToFile("  Bounds Min " + mb.min.ToString(format));
        LogToFile("  Bounds Max " + mb.max.ToString(format));
        LogMesh(mesh, full, obj.transform, format);
    }

    public static void DebugDrawText(Vector3 pt, string text, Color? color = null, float duration = 0, Transform transform = null)
    {
        
    }
    
    public static void DebugDrawLine(Vector3 pt, Vector3 pt2,
        Color? color = null, float duration = 0, Transform transform = null, bool depthTest = false)
    {
		
    }

    public static void DebugDrawArrowHead(Vector3 pt, Vector3 dir, float arrowHeadSize = 0.2f,
        Color? color = null, float duration = 0, Transform transform = null, bool depthTest = false)
    {
        
    }

    public static void DebugDrawArrow(Vector3 pt, Vector3 pt2, float arrowHeadSize = 0.2f, float arrowRatio = 1,
        Color? color = null, float duration = 0, Transform transform = null, float arcHeight = 0, bool clampToSemicircle = false,
        bool depthTest = false, bool isDoubleHeaded = false)
    {
        
    }

    public static void DebugDrawDoubleArrow(Vector3 pt, Vector3 pt2, float arrowHeadSize = 0.2f, float arrowRatio = 1,
        Color? color = null, float duration = 0, Transform transform = null, float arcHeight = 0, bool clampToSemicircle = false,
        bool depthTest = false)
    {
        DebugDrawArrow(pt, pt2, arrowHeadSize, arrowRatio,
                            color, duration, transform, arcHeight, clampToSemicircle, depthTest, true);
    }
    
    public static void DebugDrawCircle(Vector3 centre, float radius,
        Color? color = null, float duration = 0, Transform transform = null, bool depthTest = false)
    {

    }

    public static void DebugDrawPoly(Vector3[] poly,
        Color? color = null, float duration = 0, Transform transform = null, bool depthTest = false)
    {

    }

    public static void DebugDrawPoly(Vector2[] poly,
        Color? color = null, float duration = 0, Transform transform = null, bool depthTest = false, float scale = 1, bool showIndices = false, Color? indexColor = null
		)
    {

    }

    public static void DebugDrawPoly(LinkedList<PolygonPt> poly,
        Color? color = null, float duration = 0, Transform transform = null, bool depthTest = false)
    {

    }

    public static void DebugDrawPolys(List<LinkedList<PolygonPt>> polys,
        Color? color = null, float duration = 0, Transform transform = null, bool depthTest = false)
    {

    }

    public static void DebugDrawBounds(Bounds bounds,
        Color? color = null, float duration = 0, Transform transform = null, float angle = 0, bool depthTest = false)
    {

    }

    public static void DebugDrawCube(Vector3 centre,
        Color? color = null, float duration = 0, Transform transform = null, float size = 0.05f, bool depthTest = false)
    {

    }
    public static bool WasEnterHit()
    {
        // Return or keypad Enter counts, whether it comes from Input or from InputSimulate.
        return Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) ||
                InputSimulate.GetKeyDown(KeyCode.Return) || InputSimulate.GetKeyDown(KeyCode.KeypadEnter);
    }
    public static bool IsImageFile(string fileName)
    {
        // Only the last extension is compared, ignoring case. "photo.PNG" is an image, while
        // "photo.png.txt" and a name with no extension are not.
        string ext = System.IO.Path.GetExtension(fileName);
        return (StrSame(ext, ".jpg") || StrSame(ext, ".jpeg") || StrSame(ext, ".png"));
    }

    public static bool IsWeb(string path)
    {
        return StrNSame(path, "http://") ||
                StrNSame(path, "https://");
    }

    // case-insensitive string equality
    public static bool StrSame(this string a, string b)
    {
        // Two nulls compare equal; a single null does not.
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    // case-insensitive test that s contains part
    public static bool IsLowerContains(this string s, string part)
    {
        if (s == null || part == null) return false;
        // Both sides are lowercased with the invariant culture, so "Box" contains "OX".
        return s.ToLowerInvariant().Contains(part.ToLowerInvariant());
    }

    // a scene name made safe as a file name (the characters a file name may not hold are %-escaped); UnescapeFilename undoes it
    public static string EscapeFileName(this string name)
    {
        if (name == null) return null;
        var sb = new System.Text.StringBuilder();
        foreach (char c in name)
        {
            // "%" itself is escaped so that unescaping cannot mistake a literal percent for an
            // escape. The fixed list keeps the Windows-invalid characters out even where the
            // platform's invalid set is smaller. Each escaped character becomes "%" plus at least
            // two hex digits; for example ':' (0x3A) becomes "%3A".
            if (c == '%' || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || "<>:\"/\\|?*".IndexOf(c) >= 0)
                sb.Append('%').Append(((int)c).ToString("X2"));
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    public static string UnescapeFilename(this string name)
    {
        if (name == null) return null;
        // Uri.UnescapeDataString turns each %XX sequence back into its character; for example
        // "%3A" becomes ':'.
        return Uri.UnescapeDataString(name);
    }

    // true if s holds anything but letters, digits, spaces, '-', '_' and '.'
    public static bool HasSpecialCharacters(this string s)
    {
        if (s == null) return false;
        foreach (char c in s)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, so accented names pass. An
            // empty string returns false.
            if (!char.IsLetterOrDigit(c) && c != ' ' && c != '-' && c != '_' && c != '.') return true;
        }
        return false;
    }

    // case-insensitive test that a starts with b
    public static bool StrNSame(string a, string b)
    {
        // Two nulls count as the same and a single null as different. An empty b matches any
        // non-null a.
        if (a == null || b == null) return a == b;
        return a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    // make a path or url usable by WWW: spaces and hashes are escaped
    public static string EscapeForWWW(string path)
    {
        if (path == null) return null;
        // Only spaces and '#' are replaced. An existing "%20" contains neither, so a second call
        // changes nothing more.
        return path.Replace(" ", "%20").Replace("#", "%23");
    }

    // index of the first of chars at or after pos, or the length of s
    public static int SkipTo(string s, int pos, string chars)
    {
        while (pos < s.Length && chars.IndexOf(s[pos]) < 0) pos++;
        // Returns pos itself when s[pos] is already one of chars.
        return pos;
    }

    // index of the first non-digit at or after pos
    public static int SkipDigits(string s, int pos)
    {
        while (pos < s.Length && char.IsDigit(s[pos])) pos++;
        // Returns pos unchanged when s[pos] is not a digit. ReadInt and ReadFloat rely on this to
        // detect a missing number.
        return pos;
    }

    // index of the first digit at or after pos, or the length of s
    public static int SkipToDigit(string s, int pos)
    {
        while (pos < s.Length && !char.IsDigit(s[pos])) pos++;
        return pos;
    }

    /// <summary>
    /// Cursor helper for the Read methods. It returns s.Length when only white space remains.
    /// </summary>
    static int SkipWhite(string s, int pos)
    {
        while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        return pos;
    }

    // reads a (signed) integer at pos, skipping leading white space; pos is left unchanged when there is no number
    public static int ReadInt(string s, ref int pos)
    {
        int i = SkipWhite(s, pos);
        int start = i;
        // A sign is consumed but is not a digit, so "-x" or a lone "+" returns 0 and leaves pos
        // where it was.
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
        int digits = SkipDigits(s, i);
        if (digits == i) return 0;
        int val;
        // The result of TryParse is not checked: digits beyond int range leave val at 0 while pos
        // still moves past them. Example: " -42," read from 0 skips the space, reads "-42",
        // returns -42 and leaves pos at 4.
        int.TryParse(s.Substring(start, digits - start), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out val);
        pos = digits;
        return val;
    }

    // reads a float (e.g. -1.5e3) at pos, skipping leading white space; pos is left unchanged when there is no number
    public static float ReadFloat(string s, ref int pos)
    {
        int i = SkipWhite(s, pos);
        int start = i;
        if (i < s.Length && (s[i] == '-' || s[i] == '+')) i++;
        int end = SkipDigits(s, i);
        // A number needs a digit before or after the point, so ".5" and "5." both parse, while a
        // bare "." or "-" returns 0 and leaves pos where it was.
        bool hasDigits = end > i;
        if (end < s.Length && s[end] == '.')
        {
            int frac = SkipDigits(s, end + 1);
            hasDigits |= frac > end + 1;
            end = frac;
        }
        if (!hasDigits) return 0;
        if (end < s.Length && (s[end] == 'e' || s[end] == 'E'))
        {
            int e = end + 1;
            if (e < s.Length && (s[e] == '-' || s[e] == '+')) e++;
            int expEnd = SkipDigits(s, e);
            // An exponent is taken only when it has at least one digit. In "2e" or "2e+", end
            // stays before the 'e', so 2 is returned and pos stops at the 'e'.
            if (expEnd > e) end = expEnd;
        }
        float val;
        // Example: "-1.5e3x" read from 0 scans the sign, "1", ".5" and "e3", stops at the 'x',
        // returns -1500 and leaves pos at 6.
        float.TryParse(s.Substring(start, end - start), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val);
        pos = end;
        return val;
    }

    public static float ReadFloat(string s)
    {
        // Parses from the start of s and discards the end position. It returns 0 when s does not
        // begin, after white space, with a number.
        int pos = 0;
        return ReadFloat(s, ref pos);
    }

    // reads a word (or a "quoted string") at pos, skipping leading white space
    public static string ReadString(string s, ref int pos)
    {
        int i = SkipWhite(s, pos);
        // A quoted string ends at the next quote, with no escape handling. Without a closing
        // quote, the rest of s is returned and pos moves to the end. Example: ' "a b" c' returns
        // "a b" with pos 6, just after the closing quote.
        if (i < s.Length && s[i] == '"')
        {
            int close = s.IndexOf('"', i + 1);
            if (close < 0) close = s.Length;
            pos = Math.Min(close + 1, s.Length);
            return s.Substring(i + 1, close - i - 1);
        }
        // An unquoted word ends at white space. At the end of s, an empty string is returned and
        // pos moves to s.Length.
        int end = i;
        while (end < s.Length && !char.IsWhiteSpace(s[end])) end++;
        pos = end;
        return s.Substring(i, end - i);
    }

    // calls the method at the next frame, run by the CameraController
    public static void CallMethodNextFrame(Action method)
    {
        // The coroutine runs on CameraController.self, so it stops if that object is deactivated
        // or destroyed before the next frame.
        CameraController.self.StartCoroutine(CallMethodNextFrameRoutine(method));
    }

    static System.Collections.IEnumerator CallMethodNextFrameRoutine(Action method)
    {
        // Yielding null resumes on the next frame, so method runs one frame after the call.
        yield return null;
        method();
    }

    // calls the method after the given time, as a coroutine of host
    public static void CallMethodAfterDelay(MonoBehaviour host, Action method, float seconds)
    {
        // The delayed call dies with host if host's object is deactivated or destroyed first.
        host.StartCoroutine(CallMethodAfterDelayRoutine(method, seconds));
    }

    static System.Collections.IEnumerator CallMethodAfterDelayRoutine(Action method, float seconds)
    {
        // WaitForSeconds uses scaled time, so with Time.timeScale at 0 the method does not run
        // until time moves again.
        yield return new WaitForSeconds(seconds);
        method();
    }

    // the first active object of type T with this name
    public static T FindObjectOfType<T>(string name) where T : Component
    {
        // FindObjectsOfType returns only active objects, in no guaranteed order. When several
        // share the name, any one of them may be returned.
        foreach (T obj in UnityEngine.Object.FindObjectsOfType<T>())
        {
            if (obj.name == name) return obj;
        }
        return null;
    }

    // the component T of the descendant of parent (or parent itself) that has this name
    public static T GetComponentInChildren<T>(Transform parent, string childName) where T : Component
    {
        if (parent == null) return null;
        // Passing true also searches inactive descendants, unlike FindObjectOfType above. The
        // first match in the returned order wins.
        foreach (T comp in parent.GetComponentsInChildren<T>(true))
        {
            if (comp.name == childName) return comp;
        }
        return null;
    }

    public static string ChangeExtension(string path, string newExtension)
    {
        if (path == null) return null;
        // Strips the last extension including its dot and appends newExtension as given, so the
        // caller supplies the dot. "a/b.txt" with ".png" gives "a/b.png"; with "png" it gives
        // "a/bpng".
        int count = Path.GetExtension(path).Length;
        path = path.Substring(0, path.Length - count);
        path = path + newExtension;
        return path;
    }

    public static string GetPublicPath()
    {
        string path = "";

        // The product name is appended as a subfolder of the documents folder. persistentDataPath
        // is used only when GetFolderPath yields null. The folder is not created here.
        path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (path != null)
        {
            path = path + "/" + Application.productName;
        }
        if (path == null)
        {
            path = Application.persistentDataPath;
        }
        return path;
    }

    public static void Swap<T>(ref T lhs, ref T rhs)
    {
        T temp = lhs;
        lhs = rhs;
        rhs = temp;
    }
    
    public static bool IsEven(int val)
    {
        // C# remainder keeps the sign of the dividend, so -3 % 2 is -1 and negatives are still
        // classed correctly: -4 is even, -3 is not.
        return (val % 2) == 0;
    }

    // bit flags
    public static bool HasBit(this int flags, int bit)
    {
        // bit may hold several bits; the result is true if any of them is set, the same as
        // HasAnyBit.
        return (flags & bit) != 0;
    }

    public static bool HasBit(this short flags, int bit)
    {
        // The short is widened to int before masking. A negative short sign-extends, so it also
        // matches masks above bit 15.
        return (flags & bit) != 0;
    }

    public static bool HasAnyBit(int flags, int bits)
    {
        return (flags & bits) != 0;
    }

    public static bool HasAllBits(int flags, int bits)
    {
        // Every bit in bits must be set. With bits equal to 0, the result is true.
        return (flags & bits) == bits;
    }

    public static int SetBits(int flags, int bits)
    {
        return flags | bits;
    }

    public static void SetBits(ref int flags, int bits)
    {
        flags |= bits;
    }

    public static int ClearBits(int flags, int bits)
    {
        return flags & ~bits;
    }

    public static void ClearBits(ref int flags, int bits)
    {
        flags &= ~bits;
    }

    public static int SetBitsTo(int flags, int bits, bool on)
    {
        // Example: with flags 0b1010 and bits 0b0011, on gives 0b1011 and off gives 0b1000.
        return on ? (flags | bits) : (flags & ~bits);
    }

    public static void SetBitsTo(ref int flags, int bits, bool on)
    {
        flags = SetBitsTo(flags, bits, on);
    }

    public static bool IsPowerOf2(int bits)
    {
        // A power of two has one set bit; subtracting one clears it and sets all lower bits, so
        // the AND is zero. For example 8 & 7 = 0, while 6 & 5 = 4. Zero is excluded explicitly;
        // int.MinValue passes because it also has a single bit set.
        return (bits != 0 && (bits & (bits - 1)) == 0);
    }

    public static bool IsValid(float val)
    {
        // Rejects NaN and both infinities. Validate maps those to 0.
        return (!float.IsNaN(val) && !float.IsInfinity(val));
    }

    public static float Validate(float val)
    {
        if (IsValid(val)) return val;
        return 0;

    }
    public static Vector3 Vector3NaNValueSetToZero(Vector3 vec)
    {
        vec.x = FloatNaNValueSetToZero(vec.x);
        vec.y = FloatNaNValueSetToZero(vec.y);
        vec.z = FloatNaNValueSetToZero(vec.z);
        return vec;

    }
    public static float FloatNaNValueSetToZero(float val)
    {
        // Unlike Validate, this lets infinities through unchanged; only NaN becomes 0.
        if (!IsValidFloat(val))
        {
            return 0;
        }
        return val;
    }
    public static bool IsValidFloat(float val)
    {
        return (!float.IsNaN(val));
    }

    /// <summary>
    /// Values within eps of zero count as zero. With the default 0.001, 0.0005 gives 0 and -0.002
    /// gives -1.
    /// </summary>
    public static int Sign(float a, float eps = mmEps)
    {
        if (a > eps)
        {
            return 1;
        }
        else if (a < -eps)
        {
            return -1;
        }
        else
        {
            return 0;
        }
    }
    /// <summary>
    /// Cycles 0, 1, 2, 0. Any val of 2 or more returns 0, and a negative val returns val + 1.
    /// </summary>
    public static int IncMod3(int val)
    {
        // get next with mod
        if (val < 2) return val + 1;
        return 0;
    }
    /// <summary>
    /// Cycles 2, 1, 0, 2. Any val of 0 or below returns 2.
    /// </summary>
    public static int DecMod3(int val)
    {
        // get previous with mod
        if (val > 0) return val - 1;
        return 2;
    }
    /// <summary>
    /// Meant for val already in 0..mod-1; IncMod(3, 4) gives 0. A val far above mod also returns 0,
    /// not its remainder.
    /// </summary>
    public static int IncMod(this int val, int mod)
    {
        // get next with mod
        if (++val >= mod)
        {
            val = 0;
        }
        return val;
    }
    /// <summary>
    /// DecMod(0, 4) gives 3. FixDegeneracies uses this and IncMod to find a point's neighbours
    /// around a closed ring.
    /// </summary>
    public static int DecMod(this int val, int mod)
    {
        // get previous with mod
        if (--val < 0)
        {
            val = mod - 1;
        }
        return val;
    }

    /// <summary>
    /// Values at or above mod use %, and negatives wrap backwards: Mod(-1, 4) = 4 - 1 = 3. Mod(-8,
    /// 4) first gives 4 - 0 = 4, which the next check reduces to 0. mod must be positive; a mod of
    /// 0 throws DivideByZeroException once % runs.
    /// </summary>
    public static int Mod(int x, int mod)
    {
        // a true mathematial modulo..wraps backwards
        if (x >= mod) return x % mod;
        if (x < 0)
        {
            x = (mod - (-x % mod));
            if (x >= mod) x -= mod;
        }
        return x;
    }

    public static float Mod(float x, float mod)
    {
        // a true mathematial modulo..wraps backwards
        if (x >= mod) return x % mod;
        if (x < 0)
        {
            // Floats wrap the same way. Mod(-0.5f, 2) gives 1.5, and Mod(-360, 360) first gives
            // 360, then 0.
            x = (mod - (-x % mod));
            if (x >= mod) x -= mod;
        }
        return x;
    }

    public static float Interp(float a, float b, float ratio)
    {
        // ratio is not clamped: 0 gives a, 1 gives b, and 1.5 extrapolates past b.
        return (a + ratio * (b - a));
    }

    public static Vector2 Interp(Vector2 a, Vector2 b, float ratio)
    {
        return new Vector2(
                        (a.x + ratio * (b.x - a.x)),
                        (a.y + ratio * (b.y - a.y)));
    }

    public static Vector3 Interp(Vector3 a, Vector3 b, float ratio)
    {
        return new Vector3(
                        (a.x + ratio * (b.x - a.x)),
                        (a.y + ratio * (b.y - a.y)),
                        (a.z + ratio * (b.z - a.z)));
    }

    public static Color Interp(Color colorA, Color colorB, float ratio)
    {
        return new Color(
                        (colorA.r + ratio * (colorB.r - colorA.r)),
                        (colorA.g + ratio * (colorB.g - colorA.g)),
                        (colorA.b + ratio * (colorB.b - colorA.b)),
						(colorA.a + ratio * (colorB.a - colorA.a)));
    }

    public static float Interp(float a, float b, float val, float fromVal, float toVal)
    {
        // Maps val from the range fromVal..toVal onto a..b: Interp(0, 10, 5, 0, 20) = 0 + 5 * 10 /
        // 20 = 2.5. Equal fromVal and toVal divide by zero and give infinity or NaN.
        return (a + (val - fromVal) * (b - a) / (toVal - fromVal));
    }

    public static int Interp(int a, int b, int val, int fromVal, int toVal)
    {
        // Integer arithmetic multiplies before dividing, so truncation happens once: Interp(0, 10,
        // 5, 0, 20) = 50 / 20 = 2. Equal fromVal and toVal throw DivideByZeroException.
        return (a + (val - fromVal) * (b - a) / (toVal - fromVal));
    }

    public static float Ratio(float val, float from, float to)
    {
        float total = to - from;
        // When AlmostZero treats the span as empty, 0 is returned instead of dividing.
        if (Utils.AlmostZero(total, Utils.mmEps)) return 0;
        return (val - from) / (to - from);
    }

    public static float Ratio(Vector2 pt, Vector2 from, Vector2 to)
    {
        Vector2 delta = to - from;
        float deltaMagSquared = delta.sqrMagnitude;
        if (Utils.AlmostZero(deltaMagSquared)) return 0;
        // Projects pt onto the line through from and to: 0 at from, 1 at to, and beyond 0..1 past
        // either end. Example: from (0,0), to (2,0), pt (1,5) gives 2 / 4 = 0.5. The offset from
        // the line does not matter.
        return Vector2.Dot(pt - from, delta) / deltaMagSquared;
    }

    public static float Ratio(Vector3 pt, Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        float deltaMagSquared = delta.sqrMagnitude;
        if (Utils.AlmostZero(deltaMagSquared)) return 0;
        return Vector3.Dot(pt - from, delta) / deltaMagSquared;
    }

    // Ratio along xz plane
    public static float RatioXZ(Vector3 pt, Vector3 from, Vector3 to)
    {
        // Drops y from all three points, so differences in height do not affect the ratio.
        return Ratio(To2D(pt), To2D(from), To2D(to));
    }

    public static float DegToRad(this float deg)
    {
        // An extension on float; 180 gives π and 90 gives about 1.5708.
        return deg * Mathf.PI / (float)180;
    }

    public static float RadToDeg(float rad)
    {
        return (rad * 180f / Mathf.PI);
    }
    

    public static Vector3 GetTranslationFromMatrix(ref Matrix4x4 matrix)
    {
        // Unity matrices are indexed m[row][column], and column 3 holds the translation.
        return new Vector3(matrix.m03, matrix.m13, matrix.m23);
    }
    public static Quaternion GetRotationFromMatrix(ref Matrix4x4 matrix)
    {
        // Columns 2 and 1 are the transformed z and y axes. LookRotation rebuilds the rotation
        // from their directions, so uniform or axis scale does not distort it.
        Vector3 forward = new Vector3(matrix.m02, matrix.m12, matrix.m22);
        Vector3 upwards = new Vector3(matrix.m01, matrix.m11, matrix.m21);
        return Quaternion.LookRotation(forward, upwards);
    }

    public static Vector3 GetScaleFromMatrix(ref Matrix4x4 matrix)
    {
        Vector3 scale;
        // Each scale factor is the length of one basis column. In an affine matrix the bottom row
        // is 0, so the w term adds nothing. Example: a column of (0, 2, 0, 0) gives a scale of 2.
        scale.x = new Vector4(matrix.m00, matrix.m10, matrix.m20, matrix.m30).magnitude;
        scale.y = new Vector4(matrix.m01, matrix.m11, matrix.m21, matrix.m31).magnitude;
        scale.z = new Vector4(matrix.m02, matrix.m12, matrix.m22, matrix.m32).magnitude;
        return scale;
    }

    public static void DecomposeMatrix(ref Matrix4x4 matrix, out Vector3 localPosition, out Quaternion localRotation, out Vector3 localScale)
    {
        localPosition = GetTranslationFromMatrix(ref matrix);
        localRotation = GetRotationFromMatrix(ref matrix);
        localScale = GetScaleFromMatrix(ref matrix);

    }

    public static void SetTransformFromMatrix(Transform transform, ref Matrix4x4 matrix)
    {
        // The matrix is applied as local values, so it must be expressed relative to the
        // transform's parent.
        transform.localPosition = GetTranslationFromMatrix(ref matrix);
        transform.localRotation = GetRotationFromMatrix(ref matrix);
        transform.localScale = GetScaleFromMatrix(ref matrix);
    }

    //
    // list manipulation functions
    //

    public static int[] FixDegeneracies(ref List<Vector2> pts, ref List<Vector3> pts3D, float eps = mmEps)
    {
        // runs degeneracy check on 2d points
        // any points removed, points3D will also be removed, if available
        bool ok = true;
        // Edits the closed polygon pts, and pts3D when it is given, in two passes: first it
        // removes points whose incoming and outgoing edges AlmostParallel reports as parallel,
        // then it merges consecutive points AlmostEqual in 2D. It returns each surviving point's
        // index in the input lists.
        Vector3 delta;
        Vector3 delta2;
        int pt;
        int prev;
        int next;
        int numPts = pts.Count;
        // indices starts as 0..n-1 and loses the same positions as pts, so its values map each
        // kept point back to the input.
        List<int> indices = new List<int>();
        for (pt = 0; pt < numPts; pt++)
        {
            indices.Add(pt);
        }
        // Passes repeat until one removes nothing, because removing a point changes the edge
        // directions at its neighbours.
        while (ok)
        {
            ok = false;
            for (pt = 0; pt < pts.Count; pt++)
            {
                // Neighbours wrap around, so the polygon is treated as closed and point 0's
                // previous point is the last one.
                prev = DecMod(pt, pts.Count);
                next = IncMod(pt, pts.Count);
                // if the line defined by the current point and the next point is parallel to
                // the line defined by the current point and the prev point, or if the distance
                // between two 3D points is too small, the point is redundant
                if (pts3D != null)
                {
                    // With 3D data the directions include height, so a point that bends only in y
                    // is kept. pts3D must hold at least as many entries as pts.
                    delta = pts3D[pt] - pts3D[prev];
                    delta2 = pts3D[next] - pts3D[pt];

                }
                else
                {
                    // The 2D differences convert to Vector3 with z set to 0.
                    delta = pts[pt] - pts[prev];
                    delta2 = pts[next] - pts[pt];
                }
                // Example: for (0,0), (1,0), (2,0), (2,2), (0,2), if AlmostParallel accepts the
                // equal directions (1,0) and (1,0) at point 1, that point goes and the indices
                // become [0, 2, 3, 4].
                if (AlmostParallel(delta, delta2, eps))
                {
                    pts.RemoveAt(pt);
                    if (pts3D != null)
                    {
                        pts3D.RemoveAt(pt);
                    }
                    indices.RemoveAt(pt);
                    // Stepping back makes the loop retest this position, which now holds the
                    // following point, after continue increments pt.
                    pt--;
                    ok = true;
                    continue;
                }
            }
        }

        // Checks each point against the next, including the last against the first.
        for (pt = 0; pt < pts.Count; pt++)
        {
            // remove duplicate points
            // if we are in 3D, points may not differ anywhere
            // but Y values, but we want to take the higher point
            // in a given x & z
            next = IncMod(pt, pts.Count);
            if (AlmostEqual(pts[pt], pts[next], eps))
            {
                // With 3D data, of two points sharing xz, the one with the greater y is kept. When
                // the y values are equal or there is no 3D data, the point at pt is removed and
                // next stays.
                if (pts3D != null && pts3D[pt].y > pts3D[next].y)
                {
                    pts.RemoveAt(next);
                    if (pts3D != null)
                    {
                        pts3D.RemoveAt(next);
                    }
                    indices.RemoveAt(next);
                }
                else
                {
                    pts.RemoveAt(pt);
                    if (pts3D != null)
                    {
                        pts3D.RemoveAt(pt);
                    }
                    indices.RemoveAt(pt);
                }
                // Either removal moves a new point into position pt or next, so this position is
                // compared again.
                pt--;
            }
        }
        return indices.ToArray();
    }

    public static int[] FixDegeneraciesXZ(ref List<Vector3> pts, float eps = mmEps)
    {
        // Builds the xz projection and passes pts as the 3D list. Parallel tests then use full 3D
        // directions, while duplicate tests use xz and keep the higher point. pts is edited in
        // place, and the returned indices refer to its original order.
        List<Vector2> pts2D = new List<Vector2>();
        for (int i = 0; i < pts.Count; i++)
        {
            pts2D.Add(Utils.To2D(pts[i]));
        }

        return FixDegeneracies(ref pts2D, ref pts, eps);
    }

    //
    // vector manipulation
    //

    // in place conversion of vector array
    public static void ToWorldInPlace(ref Vector3[] vec, Transform transform)
    {
        // need to use this syntax so we maintain 'normal'
        int numPts = vec.Length;
        for (int i = 0; i < numPts; i++)
        {
            // Each point is replaced by its world position under transform, with position,
            // rotation and scale applied.
            vec[i] = transform.TransformPoint(vec[i]);
        }
    }

    // 3D <-> 2D
    public static Vector2 To2D(this Vector3 vec)
    {
        // Drops y, so (x, y, z) becomes (x, z). To3D reverses this, putting the 2D y back into z
        // with a separately given height.
        return new Vector2(vec.x, vec.z);
    }

    public static Vector3 To3D(this Vector2 vec, float y = 0)
    {
        return new Vector3(vec.x, y, vec.y);
    }

    public static Vector2[] To2D(this Vector3[] vecs)
    {
        // A null array gives null rather than throwing.
        if (vecs == null) return null;
        int numVals = vecs.Length;
        Vector2[] vec2s = new Vector2[numVals];
        for (int i = 0; i < numVals; i++)
        {
            vec2s[i] = To2D(vecs[i]);
        }
        return vec2s;
    }

    public static Vector3[] To3D(this Vector2[] vecs2, float y = 0)
    {
        if (vecs2 == null) return null;
        int numVals = vecs2.Length;
        Vector3[] vecs = new Vector3[numVals];
        for (int i = 0; i < numVals; i++)
        {
            vecs[i] = To3D(vecs2[i], y);
        }
        return vecs;
    }

    public static List<Vector2> To2D(this List<Vector3> vecs)
    {
        if (vecs == null) return null;
        int numVals = vecs.Count;
        // Capacity is preset to the input count, so the list does not grow while it is filled.
        List<Vector2> vec2s = new List<Vector2>(numVals);
        for (int i = 0; i < numVals; i++)
        {
            vec2s.Add(To2D(vecs[i]));
        }
        return vec2s;
    }

    public static List<Vector3> To3D(this List<Vector2> vecs2, float y = 0)
    {
        if (vecs2 == null) return null;
        int numVals = vecs2.Count;
        List<Vector3> vecs = new List<Vector3>(numVals);
        for (int i = 0; i < numVals; i++)
        {
            vecs.Add(Utils.To3D(vecs2[i], y));
        }
        return vecs;
    }

    // converts to 2D, stripping out Y value
    public static Vector2[] To2D(this PolygonPt[] pts)
    {
        if (pts == null) return null;
        int numVals = pts.Length;
        Vector2[] vec2s = new Vector2[numVals];
        for (int i = 0; i < numVals; i++)
        {
            vec2s[i] = To2D(pts[i].pt);
        }
        return vec2s;
    }

    // converts to 2D, stripping out Y value
    public static Vector2[] To2D(this LinkedList<PolygonPt> polyPts)
    {
        if (polyPts == null) return null;

        // Copies the nodes into an array so the loop can index them.
        PolygonPt[] arr = polyPts.ToArray();
        int numVals = arr.Length;
        Vector2[] vec2s = new Vector2[numVals];
        for (int i = 0; i < numVals; i++)
        {
            vec2s[i] = To2D(arr[i].pt);
        }
        return vec2s;
    }

    public static Vector3[] ToVecArray(LinkedList<PolygonPt> polyPts)
    {
        if (polyPts == null) return null;

        PolygonPt[] arr = polyPts.ToArray();
        int numVals = arr.Length;
        Vector3[] vecs = new Vector3[numVals];
        for (int i = 0; i < numVals; i++)
        {
            // Only each point's pt is taken; the rest of each PolygonPt is dropped.
            vecs[i] = arr[i].pt;
        }
        return vecs;
    }

    public static Vector3[] ToVecArray(PolygonPt[] pts)
    {
        int numVals = pts.Length;
        Vector3[] vecs = new Vector3[numVals];
        for (int i = 0; i < numVals; i++)
        {
            vecs[i] = pts[i].pt;
        }
        return vecs;
    }

    public static PolygonPt[] ToPolygonPtArray(Vector3[] pts, float[] _values = null)
    {
        int numVals = pts.Length;
        PolygonPt[] polyPts = new PolygonPt[numVals];
        for (int i = 0; i < numVals; i++)
        {
            // Every point is built with true and the same _values argument.
            polyPts[i] = new PolygonPt(pts[i], true, _values);
        }
        return polyPts;
    }

    public static LinkedList<PolygonPt> ToPolygonPtLinkedList(List<Vector3> pts, float[] _values = null)
    {
        if (pts == null) return null;
        LinkedList<PolygonPt> polyPts = new LinkedList<PolygonPt>();
        int numVals = pts.Count;
        for (int i = 0; i < numVals; i++)
        {
            // Nodes are appended in list order, so the linked list keeps the input sequence.
            polyPts.AddLast(PolygonPt.NewNode(pts[i], true, _values));
        }
        return polyPts;
    }

    public static List<LinkedList<PolygonPt>> CopyPolygons(this List<LinkedList<PolygonPt>> polygons)
    {
        if (polygons == null) return null;
        List<LinkedList<PolygonPt>> copy = new List<LinkedList<PolygonPt>>();
        for (int i = 0; i < polygons.Count; i++)
        {
            // new points, so that changes to the copy leave the original alone
            LinkedList<PolygonPt> poly = new LinkedList<PolygonPt>();
            foreach (PolygonPt pt in polygons[i])
            {
                // Only pt, isOrigEdge and values reach the constructor. Other fields of the
                // source, such as isUsed, are not passed on.
                poly.AddLast(new PolygonPt(pt.pt, pt.isOrigEdge, pt.values));
            }
            copy.Add(poly);
        }
        return copy;
    }

    public static T[] CopyArray<T>(T[] array)
    {
        if (array == null) return null;
        // Clone is shallow; for reference types, the elements are shared with the original array.
        return (T[])array.Clone();
    }

    // must only operate on uniquely owned arrays
    public static Vector3 SetY(this Vector3 vec, float y = 0)
    {
        // vec is a copy of the caller's struct, so the caller's vector is unchanged and the
        // returned value must be assigned.
        vec.y = y;
        return vec;
    }

    public static void BatchSetY(ref Vector3[] points, float y = 0)
    {
        int numPts = points.Length;
        // must use indices to retain normals
        for (int i = 0; i < numPts; i++)
        {
            // The result is written back through the index because SetY returns a changed copy.
            points[i] = SetY(points[i], y);
        }
    }


    public static void BatchSetY(this IList<Vector3> points, float y = 0)
    {
        int numPts = points.Count;
        // must use indices to retain normals
        for (int i = 0; i < numPts; i++)
        {
            // Works for arrays and lists alike through the IList indexer.
            points[i] = SetY(points[i], y);
        }
    }

    public static void BatchSetY(this List<LinkedList<PolygonPt>> polygons, float y = 0)
    {
        foreach (LinkedList<PolygonPt> polygon in polygons)
        {
            foreach (PolygonPt pt in polygon)
            {
                // The points are changed in place rather than rebuilt, so every list holding them
                // sees the new y. Call CopyPolygons first if the originals must keep their
                // heights.
                pt.y = y;
            }
        }
    }
}
