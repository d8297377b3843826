// The game's part: loads the plugin as the mod loader does, boots the stand-in game, and reads a
// person's commands one a line (a file can be piped in). The game itself lives in stubs/Game.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using ModMenu;
using StandIn;

static class Program
{
    /// <summary>
    /// Returns 2 when the first word is neither host nor join, 1 when hosting or joining fails, and
    /// 0 after a "quit" line or the end of input.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 0 || (args[0] != "host" && args[0] != "join"))
        {
            Console.WriteLine("usage: host|join [--port N] [--dir DIR] [--no-menu]");
            return 2;
        }
        int port = 7777;
        string dir = ".";
        bool menu = true;
        for (int i = 1; i < args.Length; i++)
        {
            // A flag that takes a value consumes the next argument by advancing i, and any
            // argument not recognised is skipped.
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--dir") dir = args[++i];
            else if (args[i] == "--no-menu") menu = false;
        }

        // The plugin's assembly is loaded before Game.Boot runs, with the same directory that
        // Game.Boot is then given.
        Loader.Load(dir, menu, typeof(Presents.Plugin).Assembly);
        Game.Boot(dir);
        if (!(args[0] == "host" ? Game.Host(port) : Game.Join(port)))
        {
            Console.WriteLine(args[0] == "host" ? "could not host on port " + port : "could not join port " + port);
            return 1;
        }
        Console.WriteLine(args[0] == "host" ? "hosting on port " + port : "joined port " + port);

        // Lines are read on their own thread so the game keeps running between commands.
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) lines.Add(l);
            // The end of input becomes a "quit" line, so a piped file ends the main loop and
            // Game.Quit still runs.
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        while (true)
        {
            // When no line arrives within 20 ms, the engine still takes a step, so the game keeps
            // advancing at most about 50 steps a second while idle.
            if (!lines.TryTake(out var line, 20))
            {
                Engine.Step();
                continue;
            }
            if (line.Trim() == "quit") break;
            try
            {
                // Empty entries are dropped, so "go  inside 1 2" with a double space still gives
                // the four words go, inside, 1 and 2.
                string said = Do(line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
                if (!string.IsNullOrEmpty(said)) Console.WriteLine(said);
            }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            // Every line that is handled is followed by one engine step, even when the command
            // threw.
            Engine.Step();
        }
        Game.Quit();
        return 0;
    }

    /// <summary>
    /// The invariant culture makes a dot the decimal separator whatever the machine's locale, so
    /// "0.5" reads the same everywhere.
    /// </summary>
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static string Do(string[] w)
    {
        // A blank line gives null, and Main prints nothing for it.
        if (w.Length == 0) return null;
        string a = w.Length > 1 ? w[1] : null;
        switch (w[0])
        {
            case "land": return Game.Land(int.Parse(a));
            case "leave": return Game.Leave();
            case "wait": Engine.Run(F(a)); return null;
            case "look": return Game.Look();
            case "scan": return Game.Scan();
            // Coordinates are passed only when both x and z are given, so "go inside 2" passes
            // neither of them.
            case "go": return Game.Go(a, w.Length > 3 ? F(w[2]) : null, w.Length > 3 ? F(w[3]) : null);
            case "grab": return Game.Grab(ulong.Parse(a));
            case "drop": return Game.Drop();
            case "pocket": return Game.Pocket();
            case "slot": return Game.Slot(int.Parse(a));
            // Only "shake e" shakes to the right (E); any other word, or none, shakes to the left
            // (Q).
            case "shake": return Game.Shake(a == "e");
            case "press": return Game.Press();
            case "release": return Game.Release();
            case "use": return Game.Use(F(a));
            case "run": return Game.Run(a == "on");
            case "status": return Game.Status();
            // "menu" alone lists the entries, while "menu 3 a b" uses entry 3 with the text "a b",
            // the remaining words rejoined by single spaces.
            case "menu": return a == null ? MenuApi.List() : MenuApi.Use(int.Parse(a), w.Length > 2 ? string.Join(" ", w, 2, w.Length - 2) : null);
            case "save": return Game.Save();
            case "load": return Game.Load();
            // Any word other than "on", including no word at all, turns sounds off.
            case "sounds": Engine.Sounds = a == "on"; return "sounds " + (Engine.Sounds ? "on" : "off");
            default: return "unknown command: " + w[0];
        }
    }
}
