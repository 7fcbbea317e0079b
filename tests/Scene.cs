/*
 * Runs scenes of the Player program as child processes and serves files for them over HTTP. A
 * Scene starts dotnet on the assembly that holds Program, with the scene name as its argument and
 * the given folder as its working directory. It writes typed lines to the scene's input and
 * collects its output for WaitFor and Output. The static helpers make temporary folders, write
 * files with their parent folders, and run one full build. Test parallelization is off for the
 * whole assembly because tests change the working directory, HOME and the console, and share
 * fixture folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One scene run by examples/Player in a folder, as a user starts it: lines typed in, the console read back.</summary>
sealed class Scene : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public Scene(string scene, string folder)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet");
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        start.ArgumentList.Add(scene);
        start.WorkingDirectory = folder;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        process = Process.Start(start);
        // Lines come in on another thread, so every access to the buffer takes the same lock.
        process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public string Output
    {
        get { lock (output) return output.ToString(); }
    }

    public void WaitFor(string text)
    {
        DateTime until = DateTime.Now.AddSeconds(60);
        // Polls every 50 ms until the text appears, 60 seconds pass or the process exits.
        while (!Output.Contains(text) && DateTime.Now < until && !process.WaitForExit(50))
        {
        }
        if (process.HasExited)
            process.WaitForExit();
        Assert.True(Output.Contains(text), "No \"" + text + "\" on the screen:\n" + Output);
    }

    public void Type(string line)
    {
        process.StandardInput.WriteLine(line);
    }

    public void WaitForExit()
    {
        Assert.True(process.WaitForExit(30000), "The scene did not quit:\n" + Output);
    }

    public void Dispose()
    {
        // Kills a scene still running after a failed wait, so it does not outlive the test.
        if (!process.HasExited)
            process.Kill();
    }

    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "scene-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static void Write(string path, string text)
    {
        // Creates missing parent folders first, so a nested path can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>The builder scene in a release folder: Enter builds, "q" quits once it is complete.</summary>
    public static string Build(string release)
    {
        using (Scene builder = new Scene("builder", release))
        {
            // The builder shows the version arrow before Enter starts the build, and "q" is only
            // typed once Complete appears.
            builder.WaitFor(" -> ");
            builder.Type("");
            builder.WaitFor("[Label] Complete");
            builder.Type("q");
            builder.WaitForExit();
            return builder.Output;
        }
    }
}

/// <summary>A static file server on loopback for the launcher: GET of a path under its folder.</summary>
sealed class FileServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly string Url;

    public FileServer(string folder)
    {
        // Port 0 lets the system pick a free port. The probe is then stopped so HttpListener can
        // bind to that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Once the listener is closed, GetContext throws, and that ends the serving
                // thread.
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                // The leading slash is trimmed because Path.Combine would otherwise return the
                // rooted request path alone.
                string path = Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(path))
                {
                    byte[] body = File.ReadAllBytes(path);
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
