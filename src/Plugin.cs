/*
 * Sets up the mod at load time: the logger, settings, the shared holiday helper, a persistent
 * hidden object hosting Runner for coroutines, assets, effects and Harmony patches for the whole
 * assembly. Menu hooks are registered only when the optional menu plugin is present.
 */
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace Presents;

[BepInPlugin("prirovan.naughtyornice", "Naughty or Nice", "0.1.3")]
[BepInDependency(ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    internal const string ModMenuGuid = "daniel.lethalcompany.modmenu";

    internal static ManualLogSource Log;
    internal static HolidayShared.Holiday Xmas;

    private void Awake()
    {
        Log = Logger;

        Settings.Init(Config);

        Xmas = new HolidayShared.Holiday(Config, Logger, "Presents", null);

        var runner = new GameObject("Presents.Runner");
        runner.hideFlags = HideFlags.HideAndDontSave;
        // Hidden, never saved and kept across scene loads, so coroutines started on Runner outlive
        // level changes.
        DontDestroyOnLoad(runner);
        runner.AddComponent<Runner>();

        Assets.Load();
        FxRunner.Init();

        var harmony = new HarmonyLib.Harmony("prirovan.naughtyornice");
        harmony.PatchAll(typeof(Plugin).Assembly);

        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ModMenuGuid))
        {
            MenuHooks.Register();
        }

        Log.LogInfo("Naughty or Nice 0.1.3 loaded.");
    }

    internal static void Verbose(string message)
    {
        if (Options.Verbose)
        {
            Log.LogInfo(message);
        }
    }
}
