// Stand-in for UnityEngine.SystemInfo (Unity is not here): facts about this machine.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class SystemInfo
    {
        static readonly object gate = new object();
        static string cachedId;
        static string cachedIdFolder;

        /// <summary>Stable per machine: a SHA-1 of the machine name, kept in persistentDataPath/deviceUniqueIdentifier.txt.</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                string folder = Application.persistentDataPath;
                lock (gate)
                {
                    if (cachedId != null && cachedIdFolder == folder) return cachedId;
                    string file = Path.Combine(folder, "deviceUniqueIdentifier.txt");
                    string id = null;
                    try { if (File.Exists(file)) id = File.ReadAllText(file).Trim(); } catch (IOException) { }
                    if (string.IsNullOrEmpty(id))
                    {
                        // In Unity this id comes from the device's hardware; here a new one is the
                        // lowercase hex SHA-1 of the machine name.
                        byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName));
                        id = Convert.ToHexString(hash).ToLowerInvariant();
                        try { File.WriteAllText(file, id); } catch (IOException) { }
                    }
                    cachedId = id;
                    cachedIdFolder = folder;
                    return id;
                }
            }
        }

        /// <summary>The machine's product name as the firmware gives it, else "PC".</summary>
        public static string deviceModel
        {
            get
            {
                try
                {
                    const string dmi = "/sys/class/dmi/id/product_name";
                    if (File.Exists(dmi))
                    {
                        string name = File.ReadAllText(dmi).Trim();
                        if (name.Length > 0) return name;
                    }
                }
                catch (Exception) { }
                return "PC";
            }
        }

        public static string deviceName { get { return Environment.MachineName; } }

        public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }

        public static DeviceType deviceType
        {
            // Only Handheld or Desktop here; Unity also reports Console on game consoles.
            get { return Application.isMobilePlatform ? DeviceType.Handheld : DeviceType.Desktop; }
        }
    }
}
