// Stand-in for the menu mod (ModMenu): plugins' rows on their tabs, and a way to list and use them.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;

namespace ModMenu;

[BepInPlugin("daniel.lethalcompany.modmenu", "ModMenu", "1.0.0")]
public class MenuPlugin : BaseUnityPlugin { }

public enum RowKind { Choice, Button, Toggle, Setting }

public sealed class Row
{
    public RowKind Kind;
    public string Tab, Label, Note;
    // HostOnly: only the host may use it; Testing: a row for testing. Recorded, not enforced.
    public bool HostOnly, Testing;
    public Func<string> Unavailable;
    public string[] Names;
    public Func<int, string> Choose;
    public Func<string> Press;
    public Func<bool> Get;
    public Func<bool, string> Set;
    public ConfigEntryBase Entry;
    // The last choice used, shown in the list; a choice can't be read back.
    public int Picked = -1;

    public string Value => Kind switch
    {
        RowKind.Choice => string.Join(" | ", Names.Select((n, i) => i == Picked ? "[" + n + "]" : n)),
        RowKind.Toggle => Get() ? "on" : "off",
        RowKind.Setting => "\"" + Entry.GetSerializedValue() + "\"",
        _ => "",
    };
}

public static class MenuApi
{
    public static readonly List<Row> Rows = new();

    public static void Choice(string tab, string label, string[] names, Func<int, string> choose, bool hostOnly, bool testing,
                              Func<string> unavailable, string note) =>
        Rows.Add(new Row { Kind = RowKind.Choice, Tab = tab, Label = label, Names = names, Choose = choose,
                           HostOnly = hostOnly, Testing = testing, Unavailable = unavailable, Note = note });

    public static void Button(string tab, string label, Func<string> press, bool hostOnly, bool testing,
                              Func<string> unavailable, string note) =>
        Rows.Add(new Row { Kind = RowKind.Button, Tab = tab, Label = label, Press = press,
                           HostOnly = hostOnly, Testing = testing, Unavailable = unavailable, Note = note });

    public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool hostOnly, bool testing,
                              Func<string> unavailable, string note) =>
        Rows.Add(new Row { Kind = RowKind.Toggle, Tab = tab, Label = label, Get = get, Set = set,
                           HostOnly = hostOnly, Testing = testing, Unavailable = unavailable, Note = note });

    public static void Setting(string tab, ConfigEntryBase entry, string label, bool hostOnly, string note, Func<string> unavailable) =>
        Rows.Add(new Row { Kind = RowKind.Setting, Tab = tab, Label = label, Entry = entry,
                           HostOnly = hostOnly, Unavailable = unavailable, Note = note });

    // Registers the free-text settings; the real menu runs this when its settings page is built.
    public static void Tuning(Action register) => register();

    // One line per row: index, tab, label, current value, and why it can't be used now.
    public static string List() => string.Join("\n", Rows.Select((r, i) =>
        $"{i}\t{r.Tab}\t{r.Label}\t{r.Value}" + (r.Unavailable?.Invoke() is string why ? $"\t(unavailable: {why})" : "")));

    // Uses a row as a person would: a choice by name or index, a toggle on/off (flips when empty),
    // a setting's new text, a button. An unavailable row only says why.
    public static string Use(int index, string value = null)
    {
        if (index < 0 || index >= Rows.Count) return "no row " + index;
        var r = Rows[index];
        if (r.Unavailable?.Invoke() is string why) return why;
        string v = (value ?? "").Trim();
        switch (r.Kind)
        {
            case RowKind.Button:
                return r.Press();
            case RowKind.Toggle:
                bool? on = v.ToLowerInvariant() switch { "on" or "true" => true, "off" or "false" => false, "" => !r.Get(), _ => null };
                return on is bool b ? r.Set(b) : "say on or off";
            case RowKind.Choice:
                // A name first: some choices are numbers ("3" in Most per day means 3, not the fourth).
                int pick = Array.FindIndex(r.Names, n => string.Equals(n, v, StringComparison.OrdinalIgnoreCase));
                if (pick < 0 && int.TryParse(v, out int i) && i >= 0 && i < r.Names.Length) pick = i;
                if (pick < 0) return "pick one of: " + string.Join(", ", r.Names);
                r.Picked = pick;
                return r.Choose(pick);
            default:
                r.Entry.SetSerializedValue(v);
                return r.Label + ": " + r.Entry.GetSerializedValue();
        }
    }
}
