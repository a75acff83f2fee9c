// Stands in for the Scribe API (https://scribe.example/API: ScribeServerSyncHandler, the connection check of
// BackgroundRoutines) and the portal API (https://live.example/API/Users/, .../SketcherAPI/Users/ and
// .../TestSketcherAPI/Users/: PortalHandler), on the files of the data folder:
//   users.txt                      one user a line: ID <tab> user name <tab> password (sign-in is a plain stand-in)
//   Users/<ID>/Sketches/<file>     the user's sketches; References.txt: file <tab> device that uploaded it last
//   Users/<ID>/Profiles/<name>.json  the user's profiles (sketch preferences)
//   Users/<ID>/SketchPreference.json, Settings.txt   the user's sketch preference and settings
//   Users/<ID>/Revisions/<scene>/<file>   the portal's backups (auto-saves) of a scene
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ScribeServer
{
    public class ScribeApi
    {
        const string DATE_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";
        static readonly string[] Prefixes = { "API", "SketcherAPI", "TestSketcherAPI" };

        readonly string data;

        public ScribeApi(string data)
        {
            this.data = data;
        }

        /// Answers a request of the API; false when the path is none of its.
        public bool Route(Request r)
        {
            string[] p = r.parts;
            if (p.Length == 0 || !Prefixes.Any(x => Server.Is(x, p[0])))
                return false;
            if (p.Length == 1)     // the connection check: any answer means the server is reachable
                Text(r, 200, "Scribe API stand-in: " + Users().Count + " users");
            else if (p.Length == 4 && Server.Is(p[1], "v1") && Server.Is(p[2], "Users"))
                return V1(r, p[3]);
            else if (p.Length >= 4 && Server.Is(p[1], "Users"))
                return UserFiles(r, p[2], p.Skip(3).ToArray());
            else
                return false;
            return true;
        }

        // ---- /API/v1/Users/<action> (ScribeServerSyncHandler) ----

        bool V1(Request r, string action)
        {
            switch (action.ToLowerInvariant())
            {
                case "login": Login(r); return true;
                case "sketches": Json(r, Sketches(UserID(r, "UserID"), null, null)); return true;
                case "modifiedsketches": Json(r, Sketches(UserID(r, "UserID"), Date(r.Query("LastSyncDate")), r.Query("DeviceID"))); return true;
                case "profiles": Json(r, Profiles(UserID(r, "PortalUserID"), null)); return true;
                case "modifiedprofiles": Json(r, Profiles(UserID(r, "UserID"), Date(r.Query("LastSyncDate")))); return true;
                case "useruploadsketch": Upload(r); return true;
            }
            return false;
        }

        // The user of the posted name and password, or "null" (the client's refusal: "Wrong username or password").
        void Login(Request r)
        {
            string username = null, password = null;
            using (JsonDocument doc = JsonDocument.Parse(r.Body()))
            {
                foreach (JsonProperty property in doc.RootElement.EnumerateObject())
                {
                    if (Server.Is(property.Name, "Username")) username = property.Value.GetString();
                    if (Server.Is(property.Name, "Password")) password = property.Value.GetString();
                }
            }
            string[] user = Users().FirstOrDefault(u => Server.Is(u[1], username) && u[2] == password);
            if (user == null)
            {
                Text(r, 200, "null");
                return;
            }
            int id = int.Parse(user[0]);
            Json(r, new Dictionary<string, object>
            {
                { "ID", id }, { "Username", user[1] }, { "LastLoginDate", DateTime.UtcNow.ToString(DATE_FORMAT) },
            });
        }

        List<string[]> Users()
        {
            string file = Path.Combine(data, "users.txt");
            if (!File.Exists(file))
                return new List<string[]>();
            return File.ReadAllLines(file).Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split('\t')).Where(u => u.Length >= 3 && int.TryParse(u[0], out _)).ToList();
        }

        int UserID(Request r, string name)
        {
            int id;
            if (!int.TryParse(r.Query(name), out id) || !Users().Any(u => u[0] == id.ToString()))
                throw new ArgumentException("unknown user " + r.Query(name));
            return id;
        }

        string UserFolder(int id, string sub)
        {
            string folder = Path.Combine(data, "Users", id.ToString(CultureInfo.InvariantCulture), sub);
            Directory.CreateDirectory(folder);
            return folder;
        }

        // The user's sketches (ScribeSketch), changed after 'since' by another device than 'device' when these are given.
        List<Dictionary<string, object>> Sketches(int id, DateTime? since, string device)
        {
            Dictionary<string, string> references = References(id);
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            string[] files = Directory.GetFiles(UserFolder(id, "Sketches")).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < files.Length; i++)
            {
                string name = Path.GetFileName(files[i]);
                string reference;
                references.TryGetValue(name, out reference);
                DateTime modified = File.GetLastWriteTimeUtc(files[i]);
                if (since.HasValue && (modified <= since.Value || (device != null && reference == device)))
                    continue;
                list.Add(new Dictionary<string, object>
                {
                    { "ID", i + 1 }, { "PortalUserID", id }, { "ReferenceID", reference ?? "" }, { "FileName", name },
                    { "URL", "/API/Users/" + id + "/Sketches/" + Uri.EscapeDataString(name) },
                    { "CreatedBy", id }, { "CreatedDate", Min(File.GetCreationTimeUtc(files[i]), modified).ToString(DATE_FORMAT) },
                    { "ModifiedBy", id }, { "ModifiedDate", modified.ToString(DATE_FORMAT) },
                });
            }
            return list;
        }

        // The user's profiles (ScribeProfile): the files of Profiles/, changed after 'since' when it is given.
        List<Dictionary<string, object>> Profiles(int id, DateTime? since)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            string[] files = Directory.GetFiles(UserFolder(id, "Profiles"), "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < files.Length; i++)
            {
                DateTime modified = File.GetLastWriteTimeUtc(files[i]);
                if (since.HasValue && modified <= since.Value)
                    continue;
                list.Add(new Dictionary<string, object>
                {
                    { "ID", i + 1 }, { "PortalUserID", id }, { "Name", Path.GetFileNameWithoutExtension(files[i]) }, { "ExpandOptions", "" },
                    { "CreatedBy", id }, { "CreatedDate", Min(File.GetCreationTimeUtc(files[i]), modified).ToString(DATE_FORMAT) },
                    { "ModifiedBy", id }, { "ModifiedDate", modified.ToString(DATE_FORMAT) },
                });
            }
            return list;
        }

        // UserUploadSketch?PortalUserID=&FileName=&ReferenceID=: the file of the multipart body (WebClient.UploadFile)
        // is stored as the user's sketch, and the device is kept as the sketch's reference.
        void Upload(Request r)
        {
            int id = UserID(r, "PortalUserID");
            string name = r.Query("FileName");
            string file = SafePath(UserFolder(id, "Sketches"), name);
            File.WriteAllBytes(file, FilePart(r.Body(), r.context.Request.ContentType));
            Dictionary<string, string> references = References(id);
            references[name] = r.Query("ReferenceID") ?? "";
            File.WriteAllLines(Path.Combine(UserFolder(id, ""), "References.txt"), references.Select(kv => kv.Key + "\t" + kv.Value));
            Json(r, Sketches(id, null, null).First(s => (string)s["FileName"] == name));
        }

        Dictionary<string, string> References(int id)
        {
            string file = Path.Combine(UserFolder(id, ""), "References.txt");
            Dictionary<string, string> references = new Dictionary<string, string>();
            if (File.Exists(file))
                foreach (string[] line in File.ReadAllLines(file).Select(l => l.Split('\t')).Where(l => l.Length == 2))
                    references[line[0]] = line[1];
            return references;
        }

        // The content of the first part of a multipart/form-data body (the whole body if it is not multipart).
        static byte[] FilePart(byte[] body, string contentType)
        {
            int b = contentType == null ? -1 : contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (b < 0)
                return body;
            byte[] boundary = Encoding.ASCII.GetBytes("--" + contentType.Substring(b + 9).Trim('"'));
            byte[] blank = Encoding.ASCII.GetBytes("\r\n\r\n");
            int start = IndexOf(body, boundary, 0);
            int content = start < 0 ? -1 : IndexOf(body, blank, start);
            if (content < 0)
                throw new ArgumentException("no file in the upload");
            content += blank.Length;
            int end = IndexOf(body, Encoding.ASCII.GetBytes("\r\n--" + contentType.Substring(b + 9).Trim('"')), content);
            return body.Skip(content).Take((end < 0 ? body.Length : end) - content).ToArray();
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        // ---- /API/Users/<ID>/... (ScribeServerSyncHandler's downloads and PortalHandler) ----

        bool UserFiles(Request r, string idText, string[] rest)
        {
            int id;
            if (!int.TryParse(idText, out id) || !Users().Any(u => u[0] == idText))
            {
                Text(r, 404, "unknown user " + idText);
                return true;
            }
            string root = UserFolder(id, "");
            string first = rest[0];
            if (rest.Length == 1 && Server.Is(first, "SketchPreference.json"))
            {
                string profile = r.Query("Profile");
                Server.SendFile(r.context, string.IsNullOrEmpty(profile) ? Server.FindFile(root, rest)
                    : Server.FindFile(Path.Combine(root, "Profiles"), new[] { profile + ".json" }));
            }
            else if (rest.Length == 1 && Server.Is(first, "profiles.txt"))
                Text(r, 200, string.Join("\n", Profiles(id, null).Select(p => (string)p["Name"])));
            else if (rest.Length == 1 && Server.Is(first, "files.txt"))
                Text(r, 200, string.Concat(Sketches(id, null, null).Select(s => r.Root + s["URL"] + "\n")));
            else if (rest.Length == 2 && Server.Is(first, "Revisions") && Server.Is(rest[1], "all.txt"))
                Text(r, 200, string.Concat(Revisions(id).Select(f => r.Root + "/API/Users/" + id + "/Revisions/" + f + "\n")));
            else if (rest.Length == 3 && Server.Is(first, "Revisions") && Server.Is(rest[1], "Delete"))
                Deleted(r, DeleteFolder(SafePath(UserFolder(id, "Revisions"), rest[2])));
            else if (rest.Length == 4 && Server.Is(first, "all") && Server.Is(rest[1], "Delete"))
                Deleted(r, DeleteFile(Server.FindFile(UserFolder(id, "Revisions"), rest.Skip(2))));
            else if (rest.Length == 1 && Server.Is(first, "Settings.txt"))
                Server.SendFile(r.context, Server.FindFile(root, rest));
            else if ((rest.Length == 2 && Server.Is(first, "Sketches")) || (rest.Length == 3 && Server.Is(first, "Revisions")))
                Server.SendFile(r.context, Server.FindFile(root, rest));
            else
                return false;
            return true;
        }

        // The user's backups as "<scene>/<file>" (escaped), newest first
        IEnumerable<string> Revisions(int id)
        {
            string folder = UserFolder(id, "Revisions");
            return Directory.GetDirectories(folder).SelectMany(Directory.GetFiles).OrderByDescending(File.GetLastWriteTimeUtc)
                .Select(f => Uri.EscapeDataString(Path.GetFileName(Path.GetDirectoryName(f))) + "/" + Uri.EscapeDataString(Path.GetFileName(f)));
        }

        static int DeleteFolder(string folder)
        {
            if (!Directory.Exists(folder))
                return 0;
            int count = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length;
            Directory.Delete(folder, true);
            return count;
        }

        static int DeleteFile(string file)
        {
            if (file == null)
                return 0;
            File.Delete(file);
            return 1;
        }

        static void Deleted(Request r, int count)
        {
            Text(r, 200, "Deleted " + count + " file(s)");     // deleting nothing (a scene without backups) is no error
        }

        // ---- helpers ----

        static string SafePath(string folder, string name)
        {
            if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || name == "." || name == "..")
                throw new ArgumentException("invalid file name: " + name);
            return Path.Combine(folder, name);
        }

        static DateTime? Date(string text)
        {
            DateTime date;
            if (string.IsNullOrEmpty(text) || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
                return null;
            return date;
        }

        static DateTime Min(DateTime a, DateTime b)
        {
            return a < b ? a : b;
        }

        static void Json(Request r, object value)
        {
            Server.Answer(r.context, 200, "application/json", JsonSerializer.Serialize(value));
        }

        static void Text(Request r, int status, string text)
        {
            Server.Answer(r.context, status, "text/plain", text);
        }
    }
}
