using System;
using System.Collections;
using System.Collections.Generic;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BepInEx.Configuration;
using Presents;
using Presents.Rules;
using StandIn;
using Unity.Netcode;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// One game hosted in the test process, with the plugin loaded through the loader stand-in as the
// game starts it; every test that plays shares it.
public sealed class GameFixture : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "presents-tests-" + Guid.NewGuid().ToString("N"));
    public readonly int Port = FreePort();
    readonly List<string> _said = new();

    public GameFixture()
    {
        Engine.Said += l => { lock (_said) _said.Add(l); };
        Loader.Load(Dir, true, typeof(Presents.Plugin).Assembly);
        Game.Boot(Dir);
        Engine.Step();
        Assert.True(Game.Host(Port));
        Engine.Step();
    }

    // What was said from now on, for one test.
    public Func<string> Listen()
    {
        int from;
        lock (_said) from = _said.Count;
        return () => { lock (_said) return string.Join("\n", _said.GetRange(from, _said.Count - from)); };
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // A known start for a test: every setting at its default, Christmas on, nothing forced, in
    // orbit with empty hands and no items or enemies about.
    public static void Reset()
    {
        foreach (var f in typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
        {
            var v = f.GetValue(null);
            var entries = v is ConfigEntryBase e ? new[] { e } : v is ConfigEntryBase[] a ? a
                : v is IDictionary d ? d.Values.Cast<ConfigEntryBase>() : Enumerable.Empty<ConfigEntryBase>();
            foreach (var entry in entries) entry.BoxedValue = entry.DefaultValue;
        }
        Plugin.Xmas.Mode.Value = HolidayShared.ChristmasMode.On;
        Plugin.Xmas.TestDate.Value = "";
        Debug.ForcedOutcome = null;
        Debug.ForcedEnemy = null;
        Game.Release();
        // A fuse lit by an earlier test goes off now, not in the middle of this one.
        Engine.Run(3.2f);
        if (StartOfRound.Instance.shipHasLanded) Game.Leave();
        HostSide.HostileToday = 0;
        foreach (var n in NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values.ToList())
            if (n != null && (n.GetComponent<GrabbableObject>() || n.GetComponent<EnemyAI>())) n.Despawn();
        Game.Go("ship");
        Engine.Run(0.1f);
    }

    // Lands on a moon (0 and 1 are moons, 2 the Company) from a known start.
    public static void Land(int moon = 0)
    {
        Reset();
        Game.Land(moon);
        Engine.Run(0.1f);
    }

    // Spawns a present of that kind in front of the local player and picks it up.
    public static PresentItem Hold(PresentKind kind)
    {
        var before = PresentItem.All.ToList();
        Debug.SpawnPresent(kind);
        Engine.Step();
        var p = PresentItem.All.Except(before).Single();
        Game.Grab(p.NetworkObjectId);
        Assert.True(p.isHeld);
        return p;
    }

    // Holds use for the hold time, then waits for the reveal and whatever it starts.
    public static void Open(float after = 1.5f)
    {
        Game.Use(Options.HoldSeconds + 0.1f);
        Engine.Run(after);
    }

    public void Dispose() => Game.Quit();
}

// The example as a separate process, fed commands while the shared game steps; its lines are read as they come.
public sealed class ExampleProcess : IDisposable
{
    readonly Process _p;
    readonly List<string> _lines = new();
    int _next;

    public ExampleProcess(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll") }.Concat(args)) info.ArgumentList.Add(a);
        _p = new Process { StartInfo = info };
        _p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add("stderr: " + e.Data); };
        _p.Start();
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    public string Out { get { lock (_lines) return string.Join("\n", _lines); } }

    public void Send(params string[] commands)
    {
        foreach (var c in commands) _p.StandardInput.WriteLine(c);
        _p.StandardInput.Flush();
    }

    // Steps the shared game until the process has said a line containing each text, in order; returns the last such line.
    public string Wait(float seconds, params string[] texts)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        string found = null;
        foreach (var text in texts)
            for (found = null; found == null; )
            {
                lock (_lines)
                    while (found == null && _next < _lines.Count)
                        if (_lines[_next++].Contains(text)) found = _lines[_next - 1];
                if (found != null) break;
                if (DateTime.UtcNow > until || _p.HasExited)
                    lock (_lines) Assert.Fail($"the example never said \"{text}\"; it said:\n" + string.Join("\n", _lines));
                Engine.Run(0.02f);
            }
        return found;
    }

    public void Dispose()
    {
        try { _p.StandardInput.WriteLine("quit"); } catch (IOException) { }
        for (var end = DateTime.UtcNow.AddSeconds(10); !_p.HasExited && DateTime.UtcNow < end;) Engine.Run(0.02f);
        if (!_p.HasExited) _p.Kill(true);
        _p.Dispose();
        Engine.Run(0.2f);
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
