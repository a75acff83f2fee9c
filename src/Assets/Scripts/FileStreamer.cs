using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

// Reader of the old scene format (.mdl, see CameraController.FinishLoadingMDL): a stream of single values, each
// written with a BinaryFormatter (bool, int, float, string), starting with the file version. A list ends with an empty
// string (BinaryFormatter can't write a null), which LoadString reads as null, the end that the loaders test for.
// Vectors, quaternions and colours are their float components in turn; an object is named by its path under the building.
public class FileStreamer
{
    public const int newestVersion = 46;    // newest .mdl version this reader knows

    public Stream stream;
    public string url;
    public int version = -1;
    public bool debug;

    /// <summary>
    /// Any other type makes BindToType throw, so Deserialize fails on it before an object is built.
    /// </summary>
    readonly BinaryFormatter formatter = new BinaryFormatter { Binder = new ValueBinder() };

    // Lets the formatter build only the single values a .mdl file holds
    sealed class ValueBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            switch (typeName)
            {
                case "System.Boolean": return typeof(bool);
                case "System.Int32": return typeof(int);
                case "System.Single": return typeof(float);
                case "System.String": return typeof(string);
            }
            throw new SerializationException("FileStreamer: unexpected type " + typeName);
        }
    }

    public bool StartLoad(Stream _stream, string _url = null)
    {
        stream = _stream;
        url = _url;
        // Cleared so a version from an earlier stream isn't kept when LoadVersion fails.
        version = -1;
        return stream != null;
    }

    // Reads the file version; false if the stream is no .mdl file or one newer than this reader
    public bool LoadVersion()
    {
        try
        {
            object value = Deserialize();
            if (!(value is int))
            {
                Utils.LogError("FileStreamer: " + url + " is not a scene file");
                return false;
            }
            version = (int)value;
        }
        catch (Exception e)
        {
            Utils.LogError("FileStreamer: can't read the version of " + url + ": " + e.Message);
            return false;
        }
        // Only versions 0 to newestVersion inclusive pass.
        if (version < 0 || version > newestVersion)
        {
            Utils.LogError("FileStreamer: " + url + " has version " + version + ", newest known " + newestVersion);
            return false;
        }
        return true;
    }

    public object Deserialize()
    {
        // Past the end this throws a SerializationException naming the url. Position and Length
        // need a seekable stream.
        if (stream == null || stream.Position >= stream.Length)
            throw new SerializationException("FileStreamer: end of " + url);
        object value = formatter.Deserialize(stream);
        if (debug)
            Utils.Log("  read " + (value != null ? value.ToString() : "null"));
        return value;
    }

    public string LoadString()
    {
        // Throws InvalidCastException if the next value isn't a string. A stored "" also reads as
        // null, so it can't be told from the end of a list.
        string value = (string)Deserialize();
        return value == "" ? null : value;
    }

    public float LoadFloat()
    {
        // Unboxing needs a boxed float exactly: an int in the file throws rather than converting.
        return (float)Deserialize();
    }

    public Vector2 LoadVector2()
    {
        // Locals keep the file order of the components plain (x, then y), and likewise below.
        float x = LoadFloat();
        return new Vector2(x, LoadFloat());
    }

    public Vector3 LoadVector3()
    {
        float x = LoadFloat();
        float y = LoadFloat();
        return new Vector3(x, y, LoadFloat());
    }

    public Quaternion LoadQuaternion()
    {
        float x = LoadFloat();
        float y = LoadFloat();
        float z = LoadFloat();
        return new Quaternion(x, y, z, LoadFloat());
    }

    public Color LoadColor()
    {
        float r = LoadFloat();
        float g = LoadFloat();
        float b = LoadFloat();
        return new Color(r, g, b, LoadFloat());
    }

    // Reads the path of an object under the building (fixed up by fixPath, if given) and finds it.
    // False at the end of the list (an empty path). True otherwise, with obj null (and an error noted) if it isn't there:
    // the object's data still follows and must be read.
    public bool LoadGameObject(out GameObject obj, string context, List<string> errors, Func<string, string> fixPath = null)
    {
        obj = null;
        string path = LoadString();
        if (path == null)
            return false;
        if (fixPath != null)
            path = fixPath(path);
        obj = FindObject(path);
        // With errors null, a missing object is passed over without a note.
        if (obj == null && errors != null)
            errors.Add(context + ": can't find " + path);
        return true;
    }

    public static GameObject FindObject(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;
        CameraController cc = CameraController.self;
        if (cc != null && cc.building != null)
        {
            // The path is looked up under the building first. GameObject.Find then searches the
            // whole scene, and only finds active objects.
            Transform found = cc.building.transform.Find(path);
            if (found != null)
                return found.gameObject;
        }
        return GameObject.Find(path);
    }
}
