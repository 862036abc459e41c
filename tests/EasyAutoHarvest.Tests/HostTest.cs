using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyAutoHarvest.Tests;

/// <summary>
/// Starts the host's world in a folder of its own, with the console captured, and leaves it after
/// the test: the plug-in, the game's singletons and the patches are process-wide.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("eah").FullName;
    private readonly StringWriter text = new StringWriter();
    private readonly TextWriter output, console = Console.Out;
    private World world;
    private Process server;

    protected HostTest() => Console.SetOut(output = TextWriter.Synchronized(text));

    protected string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "com.cysara.easyautoharvest.cfg");
    protected string Output => text.ToString();
    protected int Count(string text) => Regex.Matches(Output, Regex.Escape(text)).Count;

    /// <summary>Writes the settings file before the plug-in loads.</summary>
    protected void Config(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllLines(ConfigPath, lines);
    }

    protected void Edit(string key, string value) =>
        File.WriteAllText(ConfigPath, Regex.Replace(File.ReadAllText(ConfigPath), "(?m)^" + key + " = .*$", key + " = " + value));

    protected void Start(params string[] args) => world = World.Start(args.Concat(new[] { "--dir", Dir }).ToArray());

    /// <summary>Runs typed lines as the host does; "wait" runs frames of 0.05 s without sleeping.</summary>
    protected void Run(params string[] lines)
    {
        foreach (string line in lines)
        {
            if (line.StartsWith("wait "))
                Frames(World.Number(line.Substring(5)));
            else
                world.Run(line);
        }
    }

    protected static void Frames(float seconds)
    {
        for (float passed = 0f; passed < seconds; passed += .05f)
            Engine.Frame(.05f);
    }

    /// <summary>Runs frames in real time, for the file watcher and the network, until done or 10 s pass.</summary>
    protected static bool Until(Func<bool> done)
    {
        for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 10; Thread.Sleep(50))
        {
            Engine.Frame(.05f);
            if (done())
                return true;
        }
        return false;
    }

    /// <summary>Starts the host as a dedicated server on a free port of this machine, in a folder of its own.</summary>
    protected int Serve(string dir, params string[] args)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { typeof(World).Assembly.Location, "--server", port.ToString(), "--dir", dir }.Concat(args))
            start.ArgumentList.Add(arg);
        server = Process.Start(start);
        server.OutputDataReceived += (_, line) => output.WriteLine("server: " + line.Data);
        server.BeginOutputReadLine();
        Assert.True(Until(() => { try { new TcpClient("127.0.0.1", port).Dispose(); return true; } catch (SocketException) { return false; } }));
        return port;
    }

    public void Dispose()
    {
        world?.Stop();
        server?.Kill(true);
        typeof(Player).GetField("m_enableAutoPickup", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        Console.SetOut(console);
    }
}
