using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HolidayShared;

// The Christmas season for a mod: a host-side decision that every player in a
// lobby agrees with. For each mod that wants the look: construct one, call
// Tick() from a runner, and ask On wherever you used to test the date.
//
// The rules: on means on, off means off, and auto is 1 December to 6 January by
// the host's date, decided when the lobby opens, every so often in orbit, and
// when the ship lands. Clients only ever hear the host's answer, and stay off
// against a host that has nothing to say.
//
// The wire is a named message of our own, prefixed with the mod's tag so each
// mod carries its own copy of the name. A mod that has its own message can pass
// a broadcast hook and carry the field itself instead.
internal sealed class Holiday
{
    internal readonly ConfigEntry<ChristmasMode> Mode;
    internal readonly ConfigEntry<string> TestDate;

    private readonly string _tag;
    private readonly ManualLogSource _log;
    private readonly Action _broadcast;
    private readonly string _msgAsk;
    private readonly string _msgState;

    private NetworkManager _nm;
    private bool _ownRegistered;
    private bool _decided;
    private bool _hostOn;       // the decision this host is working from
    private bool _hostKnown;    // clients: the host has spoken this lobby
    private bool _hostWord;     // clients: what the host said
    private bool _last;         // what OnChanged last saw, for the runner
    private float _nextDateCheck;
    private float _nextAsk;
    private int _asks;
    private bool _wasLanded;

    private string _why = "not in a lobby";

    internal Holiday(ConfigFile config, ManualLogSource log, string tag, Action broadcast = null)
    {
        _tag = tag;
        _log = log;
        _broadcast = broadcast;
        // Both names carry the tag, so two mods built on this class register separate handlers and
        // never answer each other's asks.
        _msgAsk = tag + ".Xmas.Ask";
        _msgState = tag + ".Xmas";

        Mode = config.Bind("Holiday", "Christmas", ChristmasMode.Auto,
            "Christmas decorations. Auto: on from 1 December to 6 January by the host's date. " +
            "On or Off: always. The host's setting counts for everyone; a client follows the " +
            "host, and stays off when the host doesn't have it.");
        TestDate = config.Bind("Holiday", "ChristmasTestDate", "",
            "Testing: the date Auto pretends it is, as 2026-12-24 or 12-24 (this year). " +
            "Blank uses the real date.");

        // Decided again as soon as either setting changes.
        Mode.SettingChanged += (s, e) => Decide("Christmas set to " + Mode.Value);
        TestDate.SettingChanged += (s, e) => Decide(
            "test date " + (string.IsNullOrWhiteSpace(TestDate.Value) ? "cleared" : TestDate.Value));

        // Each instance gets its own hidden runner that survives scene loads. Tick keeps running
        // across lobbies without the mod driving it.
        var holder = new GameObject("HolidayRunner." + tag);
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);
        var runner = holder.AddComponent<HolidayRunner>();
        runner.Holiday = this;
    }

    // Christmas is on for this lobby. Valid where quips run: the host's game, or
    // a client holding the host's word.
    internal bool On
    {
        get
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
                return false;
            if (nm.IsServer)
            {
                // A host read before any Tick decides on the spot, so On never reports an unset
                // _hostOn.
                if (!_decided)
                    Decide("lobby opened");
                return _hostOn;
            }
            // A client that has no word yet reads off, whatever its own setting says.
            return _hostKnown && _hostWord;
        }
    }

    // Why On is what it is, for the menu and the log. Clients are told, so this
    // says so instead of recomputing against their own date and their own
    // test-date box, which would show two different reasons on one screen.
    internal string Why => IsClient ? (_hostKnown ? "the host's word" : "no word from the host") : _why;

    internal bool IsClient
    {
        get
        {
            NetworkManager nm = NetworkManager.Singleton;
            return nm != null && nm.IsListening && !nm.IsServer;
        }
    }

    internal bool IsHost
    {
        get
        {
            NetworkManager nm = NetworkManager.Singleton;
            return nm != null && nm.IsListening && nm.IsServer;
        }
    }

    // One byte, for anyone riding on another mod's wire. ReadField is the other
    // half: a message that ends before the byte counts as no word from the host,
    // and FromHost reports that instead of treating it as a word.
    internal byte Field => (byte)(On ? 1 : 0);

    internal void WriteField(FastBufferWriter w) => w.WriteValueSafe(Field);

    internal void ReadField(FastBufferReader r)
    {
        // A message that ends before the byte reads as no word (null), not as off. Only the low
        // bit of the byte counts.
        if (r.Position + 1 <= r.Length)
        {
            r.ReadValueSafe(out byte b);
            FromHost((b & 1) != 0);
        }
        else FromHost(null);
    }

    // A reader saw the host's word in someone else's message.
    internal void FromHost(bool? on)
    {
        if (!IsClient)
            return;
        // True whenever the known/word pair changes, not only the first time. Each change is
        // logged once and repeats stay quiet.
        bool changed = !(_hostKnown == on.HasValue && _hostWord == (on ?? false));
        _hostKnown = on.HasValue;
        _hostWord = on ?? false;
        if (changed)
            _log.LogInfo(_tag + ": Christmas " + (on ?? false ? "on" : "off") +
                         ", " + (on.HasValue ? "the host's word" : "the host sends no Christmas field") + ".");
        Refresh();
    }

    internal void Decide(string reason)
    {
        if (!IsHost)
            return;
        DateTime today = Season.Today(TestDate.Value, System.DateTime.Now, out bool overridden);
        bool want = Season.Decide(Mode.Value, today);
        _why = Season.Why(Mode.Value, today, overridden);
        bool first = !_decided;
        // The first decision counts as a change even when it is off, so it is always logged and
        // refreshed once.
        bool changed = first || want != _hostOn;
        _decided = true;
        _hostOn = want;
        if (!changed)
            return;
        _log.LogInfo(_tag + ": Christmas " + (want ? "on" : "off") + " (" + _why + "; " + reason + ").");
        Refresh();
        // The first decision is not broadcast here; a change of mind is pushed
        // to the clients straight away.
        if (!first)
            Broadcast();
    }

    // Tell every client, at this moment: through the mod's own hook if it gave
    // one, otherwise with our own message.
    internal void Broadcast()
    {
        if (!IsHost)
            return;
        if (_broadcast != null)
        {
            // A throwing hook is logged and swallowed, so the host's own decision still stands.
            try { _broadcast(); }
            catch (Exception e) { _log.LogWarning(_tag + ": Christmas broadcast: " + e.Message); }
            return;
        }
        // The host's own client id is skipped because the host reads _hostOn directly.
        foreach (ulong id in NetworkManager.Singleton.ConnectedClientsIds)
            if (id != NetworkManager.ServerClientId)
                SendState(id);
    }

    // Called every so often from the mod's runner.
    internal void Tick()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
        {
            // Leaving the lobby resets everything. The next lobby decides afresh, and clients read
            // off until that host speaks.
            if (_nm != null)
                EndSession();
            Refresh();
            return;
        }

        // A different NetworkManager is a new session, so handlers on the old one are dropped
        // before anything is registered on this one.
        if (nm != _nm)
        {
            if (_nm != null)
                EndSession();
            _nm = nm;
        }

        if (_broadcast == null)
            TickOwnMessage(nm);

        if (nm.IsServer)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null)
            {
                // Landing decides; in orbit, re-check the date every so often
                // for a run that stays in orbit past New Year.
                bool landed = sor.shipHasLanded;
                // Only the step from not landed to landed decides, so each landing decides once.
                if (landed && !_wasLanded)
                    Decide("landing");
                else if (sor.inShipPhase && Time.unscaledTime >= _nextDateCheck)
                {
                    // Ten seconds of unscaled time, so a paused or slowed game still re-checks on
                    // schedule.
                    _nextDateCheck = Time.unscaledTime + 10f;
                    Decide("in orbit");
                }
                _wasLanded = landed;
            }
            else if (!_decided)
                Decide("lobby opened");
        }

        Refresh();
    }

    private void EndSession()
    {
        if (_ownRegistered && _nm != null && _nm.CustomMessagingManager != null)
        {
            // Unregistering is best-effort. A throw here must not stop the reset below.
            try { _nm.CustomMessagingManager.UnregisterNamedMessageHandler(_msgAsk); } catch { }
            try { _nm.CustomMessagingManager.UnregisterNamedMessageHandler(_msgState); } catch { }
        }
        _nm = null;
        _ownRegistered = false;
        _decided = false;
        _hostOn = false;
        _hostKnown = false;
        _hostWord = false;
        _why = "not in a lobby";
        _nextDateCheck = 0f;
        _nextAsk = 0f;
        _asks = 0;
        _wasLanded = false;
    }

    // Notice a change and say so, here rather than only when someone next asks.
    private void Refresh()
    {
        // Handlers fire only on a real change of On. Each runs in its own try, so one throwing
        // handler doesn't stop the rest.
        bool now = On;
        if (now == _last)
            return;
        _last = now;
        if (Changed != null)
            foreach (Action<bool> handler in Changed.GetInvocationList())
            {
                try { handler(now); }
                catch (Exception e)
                { _log.LogError(_tag + ": Christmas " + (now ? "on" : "off") + " handler: " + e); }
            }
    }

    internal event Action<bool> Changed;

    private void TickOwnMessage(NetworkManager nm)
    {
        if (!_ownRegistered)
        {
            CustomMessagingManager cm = nm.CustomMessagingManager;
            // The host only answers asks and a client only reads state. Each side registers just
            // the handler it uses.
            if (nm.IsServer)
                cm.RegisterNamedMessageHandler(_msgAsk, (sender, r) => SendState(sender));
            else
                cm.RegisterNamedMessageHandler(_msgState, (sender, r) => ReadField(r));
            _ownRegistered = true;
        }

        // A client asks until the host answers. That is every 3 seconds for the first 10 asks
        // (about 30 seconds), then every 15 seconds. A host that never answers leaves the client
        // off.
        if (nm.IsServer || !nm.IsConnectedClient || _hostKnown || Time.unscaledTime < _nextAsk)
            return;
        _nextAsk = Time.unscaledTime + (_asks < 10 ? 3f : 15f);
        _asks++;
        // An ask has no payload; the host replies to whoever sent it.
        Send(_msgAsk, NetworkManager.ServerClientId, null);
    }

    private void SendState(ulong to) => Send(_msgState, to, WriteField);

    private static void Send(string name, ulong to, Action<FastBufferWriter> write)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null)
            return;

        // Starts at 8 bytes and may grow to 64, room for the one-byte field. The buffer is
        // disposed when the method ends.
        using var w = new FastBufferWriter(8, Allocator.Temp, 64);
        if (write != null)
            write(w);
        // Sequenced delivery keeps a later state from being overtaken by an earlier one.
        nm.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
    }
}

// Drives the bookkeeping; see Holiday above.
internal sealed class HolidayRunner : MonoBehaviour
{
    internal Holiday Holiday;

    private float _next;

    private void Update()
    {
        // Ticks at most four times a second of unscaled time. A throwing tick is logged and the
        // next one still runs.
        if (Holiday == null || Time.unscaledTime < _next)
            return;
        _next = Time.unscaledTime + 0.25f;
        try { Holiday.Tick(); }
        catch (Exception e) { Debug.LogWarning("Holiday tick: " + e.Message); }
    }
}
