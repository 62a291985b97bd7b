using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Guard, EntryApp and MarketApp keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The install-like build/ folder at the repository root, and the programs in it run as a person runs them.
internal static class Install
{
    internal static readonly string Build = Find();

    private static string Find()
    {
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "build", "Talmelin.exe"))) return Path.Combine(dir.FullName, "build");
        throw new DirectoryNotFoundException("build/ not found");
    }

    internal static Process Start(string exe, string arguments)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Build, exe) + "\" " + arguments)
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Build, StandardOutputEncoding = Encoding.UTF8
        };
        return Process.Start(start);
    }

    // Points the launcher at this machine as its shipped settings do, on the given port.
    internal static void UseShippedServer(int port)
    {
        var settings = ConfigurationManager.OpenExeConfiguration(Path.Combine(Build, "Talmelin.exe")).AppSettings.Settings;
        EntryApp.Host = settings["Host"].Value;
        EntryApp.ServerName = settings["ServerName"].Value;
        EntryApp.Pin = settings["Pin"].Value;
        EntryApp.Port = port;
    }

    internal static string TempFile(string text)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

// The login-server stand-in, run as its own process on a free port with the given bundle.
internal sealed class ServerRun : IDisposable
{
    internal readonly int Port = Install.FreePort();
    internal readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
    private readonly Process process;

    internal ServerRun(string bundlePath)
    {
        process = Install.Start(Path.Combine("server", "Server.exe"), Port + " \"" + bundlePath + "\"");
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) Lines.Add(e.Data); };
        process.BeginOutputReadLine();
        WaitFor("listening");
        Install.UseShippedServer(Port);
    }

    internal string WaitFor(string text)
    {
        string line;
        while (Lines.TryTake(out line, 15000)) if (line.Contains(text)) return line;
        throw new TimeoutException("server never printed " + text);
    }

    public void Dispose()
    {
        try { process.Kill(); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}
