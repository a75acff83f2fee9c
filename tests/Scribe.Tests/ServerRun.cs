using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

// Runs the server stand-in (stubs/Server) for a test as the README starts it: the server program with a data folder
// (a fresh copy of the sample data, stubs/Server/data) and an address on this machine (a free loopback port), as a
// process of its own; SCRIBE_SERVER_URL points the app at it until Dispose stops it.
//     using (ServerRun server = ServerRun.Start()) AppRun.Started((cc, log) => …);
// The sample user is "demo", password "scribe-demo" (ID 1); server.DataPath is the folder it serves.
sealed class ServerRun : IDisposable
{
    public const string User = "demo", Password = "scribe-demo";

    public string Url { get; private set; }
    public string DataPath { get; private set; }
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    readonly string oldUrl;

    // The server's output: a line a request ("GET /API -> 200").
    public string Log { get { lock (output) return output.ToString(); } }

    ServerRun(string sample)
    {
        // Each run gets a new folder under the temp path, so its writes never reach the sample or
        // another run.
        DataPath = Path.Combine(Path.GetTempPath(), "scribe-server-" + Guid.NewGuid().ToString("N"));
        Copy(sample, DataPath);
        // Port 0 lets the system pick a free loopback port. The probe is stopped so the server can
        // bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // DOTNET_HOST_PATH names the dotnet host when the tests run under it. Otherwise "dotnet"
        // is looked up on the path.
        ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // ArgumentList passes each path as one argument, spaces included.
        foreach (string arg in new[] { typeof(ScribeServer.Program).Assembly.Location, DataPath, Url })
            start.ArgumentList.Add(arg);
        process = Process.Start(start);
        // The handlers run on other threads, hence the lock shared with Log.
        process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        // Both streams are read as they come, so a full pipe cannot stall the server.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The old value is kept for Dispose to put back.
        oldUrl = Environment.GetEnvironmentVariable("SCRIBE_SERVER_URL");
        Environment.SetEnvironmentVariable("SCRIBE_SERVER_URL", Url);
    }

    public static ServerRun Start([CallerFilePath] string here = "")
    {
        // CallerFilePath is this source file's path, so the sample data is found two folders above
        // the test project's folder.
        ServerRun run = new ServerRun(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "..", "stubs", "Server", "data")));
        Stopwatch waited = Stopwatch.StartNew();
        while (!run.Answers())
        {
            // The log is read before Dispose deletes the folder and ends the process. Assert.Fail
            // then throws.
            if (run.process.HasExited || waited.Elapsed.TotalSeconds > 30)
            {
                string log = run.Log;
                run.Dispose();
                Assert.Fail("the server did not start: " + log);
            }
            System.Threading.Thread.Sleep(50);
        }
        return run;
    }

    // The server has said that it listens (a connection made while HttpListener.Start runs can crash it).
    bool Answers()
    {
        return Log.Contains("Scribe server stand-in: ");
    }

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (string folder in Directory.GetDirectories(from))
            Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    public void Dispose()
    {
        // The variable is put back first, so later runs are not pointed at a port that is gone.
        Environment.SetEnvironmentVariable("SCRIBE_SERVER_URL", oldUrl);
        try
        {
            // Kill(true) ends the process with its children. The InvalidOperationException caught
            // below covers a process that has already ended.
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException) { }
        process.Dispose();
        // A folder still held open by something is left behind rather than failing the test.
        try { Directory.Delete(DataPath, true); } catch (IOException) { }
    }
}
