using System;
using System.Collections;
using System.Collections.Generic;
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

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
