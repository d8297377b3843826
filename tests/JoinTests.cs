using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Presents;
using Presents.Rules;
using StandIn;
using Unity.Collections;
using Unity.Netcode;
using Xunit;
using Debug = Presents.Debug;

namespace Tests;

[Collection("game")]
public class JoinTests
{
    readonly GameFixture _game;
    public JoinTests(GameFixture game) => _game = game;

    // What the host's game sent as the ship's save data (Game.ShipData: count, then id and data pairs).
    static readonly List<(ulong id, int data)> ShipData = new();

    static void Sent(string messageName, FastBufferWriter messageStream)
    {
        if (messageName != "Game.ShipData") return;
        var r = new FastBufferReader(messageStream.ToArray(), Allocator.Temp);
        r.ReadValueSafe(out int n);
        for (int i = 0; i < n; i++)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int data);
            ShipData.Add((id, data));
        }
    }

    static PresentItem Spawn(PresentKind kind)
    {
        Debug.SpawnPresent(kind);
        Engine.Step();
        return PresentItem.All.Last();
    }

    [Fact]
    public void A_client_from_a_second_process_joins_shakes_and_opens_through_the_host()
    {
        GameFixture.Land();
        Settings.OpenAnywhere.Value = false; // the client's own default is on
        var shipBox = Spawn(PresentKind.LongBox);
        var said = _game.Listen();
        var harmony = new Harmony("tests.join");
        harmony.Patch(AccessTools.Method(typeof(CustomMessagingManager), nameof(CustomMessagingManager.SendNamedMessage),
            new[] { typeof(string), typeof(ulong), typeof(FastBufferWriter), typeof(NetworkDelivery) }), new HarmonyMethod(typeof(JoinTests), nameof(Sent)));
        ShipData.Clear();
        var dir = Path.Combine(_game.Dir, "client");
        try
        {
            using var c = new ExampleProcess("join", "--port", _game.Port.ToString(), "--dir", dir);
            // Christmas: the client asks and takes the host's word; the ship sync gives it the look, never the seed.
            c.Wait(30, "joined port", "Christmas on, the host's word");
            Assert.Contains((shipBox.NetworkObjectId, shipBox.LookSeed), ShipData);
            Assert.DoesNotContain(ShipData, d => d.data == shipBox.Seed);

            // The greeting brings the host's config; a later change reaches the client at once.
            c.Send("wait 0.5", "menu");
            c.Wait(10, "Open anywhere\toff");
            Settings.OpenAnywhere.Value = true;
            Settings.HoldSeconds.Value = 1f; // the client opens in 1.3 s only if it holds for the host's 1 s
            Settings.WarningSeconds.Value = 2f;
            c.Send("wait 0.2", "menu");
            c.Wait(10, "Open anywhere\ton");

            // State that comes before its present spawns is applied when it spawns.
            ulong next = shipBox.NetworkObjectId + 1, client = NetworkManager.Singleton.ConnectedClientsIds.Last();
            using (var w = new FastBufferWriter(24, Allocator.Temp))
            {
                w.WriteValueSafe(next); w.WriteValueSafe((ushort)5); w.WriteValueSafe(777); w.WriteValueSafe(-1); w.WriteValueSafe(0f);
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage("Presents.State", client, w);
            }
            var box = Spawn(PresentKind.Parcel);
            Assert.Equal(next, box.NetworkObjectId);
            c.Wait(10, $"spawned Parcel #{next} $777", $"value Parcel #{next} ${box.scrapValue}");

            // Shaking: the host checks the hold and takes the shake; the hint is a tip on the client only.
            c.Send($"grab {next}", "shake");
            c.Wait(10, "tip: Parcel:");
            Assert.True(box.Shaken);
            Assert.DoesNotContain("tip:", said());

            // Opening: the hold runs on the host, progress shows on both, the loot lands on the client with its value.
            Debug.ForcedOutcome = Outcome.H2;
            Engine.Sounds = true;
            // Who holds it, as the host's own progress sound starts: read then, since the hold may be over by the time the client's line is read.
            int opener = -1;
            Action<string> heard = l => { if (l.Contains("musicbox") && opener < 0) opener = box.Opener; };
            Engine.Said += heard;
            c.Send("sounds on", "wait 1.6", "use 1.3");
            c.Wait(10, "sound: Presents.Plain.musicbox");
            Engine.Said -= heard;
            Assert.Equal(1, opener);
            Assert.Contains("sound: Presents.Plain.musicbox", said());
            var loot = Regex.Match(c.Wait(10, "sound: Presents.Plain.growl", "spawned "), @"#(\d+) \$(\d+)");
            var item = NetworkManager.Singleton.SpawnManager.SpawnedObjects[ulong.Parse(loot.Groups[1].Value)].GetComponent<GrabbableObject>();
            Assert.Equal(item.scrapValue, int.Parse(loot.Groups[2].Value));
            Assert.True(box.Opened);
            Assert.False(NetworkManager.Singleton.SpawnManager.SpawnedObjects.ContainsKey(next));
            c.Send("status");
            c.Wait(10, "hand: empty");

            // Buffs, Santa's list and hazards show on the client too.
            foreach (var (outcome, line) in new[] { (Outcome.B2, "tip: Sugar rush"), (Outcome.W1, "tip: Santa's list"), (Outcome.H6, "sound: Presents.Plain.alarm") })
            {
                var p = Spawn(PresentKind.Parcel);
                Debug.ForcedOutcome = outcome;
                c.Wait(10, $"spawned Parcel #{p.NetworkObjectId}");
                c.Send($"grab {p.NetworkObjectId}", "use 1.3");
                c.Wait(15, line);
            }

            // The host changes its mind about Christmas and the client follows.
            Plugin.Xmas.Mode.Value = HolidayShared.ChristmasMode.Off;
            c.Wait(10, "Christmas off, the host's word");
            c.Send("quit");
        }
        finally
        {
            harmony.UnpatchAll("tests.join");
            Engine.Sounds = false;
            Engine.Run(0.3f);
        }
    }
}
