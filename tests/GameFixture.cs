using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using StandIn;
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

    public void Dispose() => Game.Quit();
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
