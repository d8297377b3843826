// Stand-in for the game engine's player loop (StandIn.Engine, not an engine name): steps frames and reports what is heard.
using System;
using System.Diagnostics;
using System.Threading;

namespace StandIn;

public static class Engine
{
    static readonly object Gate = new();

    // Set by the network stand-in while another process is connected.
    public static bool Paced;
    // When on, AudioSource.Play/PlayDelayed report "sound: <clip> at (x, y, z)".
    public static bool Sounds;
    public static event Action<string> Said;

    public static void Say(string line)
    {
        lock (Gate) Console.Out.WriteLine(line);
        Said?.Invoke(line);
    }

    // One frame of 0.02 s: Start, Update, coroutines, LateUpdate, then the destroys that are due.
    public static void Step() => UnityEngine.Loop.Step();

    // While paced, sleeps so that game time keeps up with the wall clock and no more.
    public static void Run(float seconds)
    {
        var frames = (int)Math.Ceiling(seconds / UnityEngine.Loop.Dt - 1e-4);
        var clock = Stopwatch.StartNew();
        for (int i = 1; i <= frames; i++)
        {
            Step();
            if (!Paced) continue;
            var ahead = TimeSpan.FromSeconds(i * UnityEngine.Loop.Dt) - clock.Elapsed;
            if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
        }
    }
}
