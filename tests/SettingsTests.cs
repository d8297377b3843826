/*
 * Checks the config-backed settings. A host entry change must reach Options and be sent to a raw
 * TCP peer, and the enemy blocklist must match and edit names either way.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Presents;
using Presents.Rules;
using StandIn;
using Unity.Netcode;
using Xunit;

namespace Tests;

// Issue 4: the config file behind Options.
[Collection("game")]
public class SettingsTests
{
    readonly GameFixture _game;
    public SettingsTests(GameFixture game) => _game = game;

    /// <summary>
    /// Steps up to 500 times, sleeping 2 ms between steps so network I/O can progress, then fails
    /// if the condition still does not hold.
    /// </summary>
    static void StepUntil(Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++) { Engine.Step(); System.Threading.Thread.Sleep(2); }
        Assert.True(done());
    }

    // The hold time in the first Presents.Config message a connected peer receives from the host.
    static float ConfigHold(NetworkStream s)
    {
        byte[] Read(int n)
        {
            var b = new byte[n];
            // Loops until exactly n bytes are read; a read of 0 means the peer closed, which fails
            // the test.
            for (int at = 0; at < n;) { int got = s.Read(b, at, n - at); Assert.True(got > 0); at += got; }
            return b;
        }
        for (;;)
        {
            // Each message is a 4-byte length followed by that many body bytes, read in machine
            // byte order.
            var body = Read(BitConverter.ToInt32(Read(4), 0));
            if (body[0] != 6) continue; // not a named message
            // The name's length sits at bytes 1-4, the name starts at byte 5, and the hold time is
            // the float right after it.
            int n = BitConverter.ToInt32(body, 1);
            if (Encoding.UTF8.GetString(body, 5, n) == "Presents.Config") return BitConverter.ToSingle(body, 5 + n);
        }
    }

    [Fact]
    public void Host_setting_changed_through_its_entry_reaches_Options_and_goes_to_a_connected_client()
    {
        GameFixture.Reset();
        using var peer = new TcpClient();
        peer.Connect(IPAddress.Loopback, _game.Port);
        // A 5 s timeout makes a missing message fail the test instead of hanging it.
        peer.GetStream().ReadTimeout = 5000;
        var nm = NetworkManager.Singleton;
        try
        {
            // Two connected ids means the host plus this peer.
            StepUntil(() => nm.ConnectedClientsIds.Count == 2);
            Settings.HoldSeconds.Value = 1f;
            Assert.Equal(1f, Options.HoldSeconds);
            Assert.Equal(1f, Options.Hold);
            Assert.Equal(1f, ConfigHold(peer.GetStream()));
        }
        finally
        {
            peer.Close();
            // Waits for the disconnect before resetting, so the next test sees only the host.
            StepUntil(() => nm.ConnectedClientsIds.Count == 1);
            GameFixture.Reset();
        }
    }

    [Fact]
    public void Blocklist_names_match_either_name_ignoring_case_and_unblocking_drops_both()
    {
        GameFixture.Reset();
        Settings.Blocklist.Value = "springman, BLOB";
        // A match by either name, ignoring case, counts as blocked.
        Assert.True(Settings.Blocked("Spring", "SpringMan"));      // by asset name, other case
        Assert.True(Settings.Blocked("blob", "Blob"));
        Assert.False(Settings.Blocked("Jester", "Jester"));

        // Blocking what the asset name already blocks adds nothing; a new one goes in under its name.
        Settings.SetBlocked("Spring", "SpringMan", true);
        Settings.SetBlocked("Jester", "Jester", true);
        // "springman" already covers SpringMan, so only Jester is appended.
        Assert.Equal("springman, BLOB, Jester", Options.Blocklist);

        // Allowing again removes the entry under either name.
        Settings.Blocklist.Value = "Spring, SpringMan, Blob";
        Settings.SetBlocked("Spring", "SpringMan", false);
        Assert.Equal("Blob", Options.Blocklist);
        Assert.False(Settings.Blocked("Spring", "SpringMan"));
        Settings.SetBlocked("Blob", "Blob", false);
        // Removing the last entry leaves an empty list.
        Assert.Equal("", Settings.Blocklist.Value);
        GameFixture.Reset();
    }
}
