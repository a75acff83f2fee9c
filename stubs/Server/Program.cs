// Stands in for the outside servers that the app calls (it reaches them all through ServiceUrls, under the one host
// that SCRIBE_SERVER_URL names): the Scribe API and the portal API (ScribeApi.cs), the config and asset server
// (CameraController.webSite, below), Loqate's address capture (Loqate.cs) and the connection check (GET /API).
// Every answer is made from the request and the data folder named on the command line:
//     dotnet run --project stubs/Server -- <data folder> [http://127.0.0.1:8080]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ScribeServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: ScribeServer <data folder> [http://127.0.0.1:8080]");
                return 2;
            }
            string data = Path.GetFullPath(args[0]);
            string url = args.Length > 1 ? args[1] : "http://127.0.0.1:8080";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            Console.WriteLine("Scribe server stand-in: " + url + " serves " + data);
            Server server = new Server(data);
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => server.Handle(context));
            }
            return 0;
        }
    }

    /// One request: its path (decoded), query and body, and the answer written back.
    public class Request
    {
        public HttpListenerContext context;
        public string path;
        public string[] parts;

        public string Query(string name)
        {
            return context.Request.QueryString[name];
        }

        /// This server's address as the client named it (scheme and host), for the URLs in lists.
        public string Root
        {
            get { return context.Request.Url.GetLeftPart(UriPartial.Authority); }
        }

        public byte[] Body()
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }

    public class Server
    {
        readonly string data;
        readonly object gate = new object();
        readonly ScribeApi api;
        readonly Loqate loqate;

        public Server(string data)
        {
            this.data = data;
            api = new ScribeApi(data);
            loqate = new Loqate(Path.Combine(data, "Loqate"));
        }

        public void Handle(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                Request request = new Request
                {
                    context = context,
                    path = path,
                    parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray(),
                };
                lock (gate)     // one request at a time: the files are read and written whole
                    Route(request);
            }
            catch (Exception e)
            {
                Answer(context, 500, "text/plain", e.Message);
            }
            Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + context.Response.StatusCode);
            context.Response.Close();
        }

        void Route(Request r)
        {
            string[] p = r.parts;
            if (p.Length >= 1 && Is(p[0], "configs"))
                Configs(r, p.Skip(1).ToArray());
            else if (p.Length >= 2 && Is(p[0], "Capture") && Is(p[1], "Interactive"))
                Answer(r.context, 200, "text/xml", loqate.Answer(p, r.context.Request.QueryString));
            else if (!api.Route(r))
                Answer(r.context, 404, "text/plain", "Not found: " + r.path);
        }

        // The config and asset server: files of data/configs; Files.txt lists the scenes of data/configs/Scenes.
        void Configs(Request r, string[] rest)
        {
            string folder = Path.Combine(data, "configs");
            if (rest.Length == 1 && Is(rest[0], "Files.txt"))
            {
                string scenes = Path.Combine(folder, "Scenes");
                IEnumerable<string> files = Directory.Exists(scenes) ? Directory.GetFiles(scenes).Select(Path.GetFileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase) : Enumerable.Empty<string>();
                Answer(r.context, 200, "text/plain", string.Concat(files.Select(f => r.Root + "/configs/Scenes/" + Uri.EscapeDataString(f) + "\n")));
                return;
            }
            SendFile(r.context, FindFile(folder, rest));
        }

        /// The file at these path parts under folder, matched without regard to case (the clients lower some
        /// names); null if there is none or the parts lead out of the folder.
        public static string FindFile(string folder, IEnumerable<string> parts)
        {
            string current = folder;
            foreach (string part in parts)
            {
                if (part == "." || part == ".." || part.Contains('/') || part.Contains('\\') || !Directory.Exists(current))
                    return null;
                string next = Path.Combine(current, part);
                if (!File.Exists(next) && !Directory.Exists(next))
                    next = Directory.GetFileSystemEntries(current).FirstOrDefault(e => Is(Path.GetFileName(e), part));
                if (next == null)
                    return null;
                current = next;
            }
            return File.Exists(current) ? current : null;
        }

        public static void SendFile(HttpListenerContext context, string file)
        {
            if (file == null)
            {
                Answer(context, 404, "text/plain", "Not found: " + context.Request.Url.AbsolutePath);
                return;
            }
            Answer(context, 200, ContentType(file), File.ReadAllBytes(file));
        }

        static string ContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".json": case ".ids": return "application/json";
                case ".txt": return "text/plain";
                case ".png": return "image/png";
                case ".jpg": return "image/jpeg";
                default: return "application/octet-stream";
            }
        }

        public static void Answer(HttpListenerContext context, int status, string contentType, string text)
        {
            Answer(context, status, contentType + "; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        public static void Answer(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public static bool Is(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
