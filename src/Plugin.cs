/*
 * The start: BepInEx creates the plug-in on a GameObject and runs Awake, which binds the settings,
 * starts the features, patches the LOADOUT button into the menu and adds the Runner on an object
 * that survives scene loads.
 */
using System;
using BepInEx;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace HostEssentials;

[BepInPlugin("HostEssentials", "HostEssentials", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal static ManualLogSource Log = null!;

    // A feature that failed to start stays off.
    internal static void LogUnsupported(string name, Exception exception) =>
        Log.LogError($"{name} does not work with this game version and stays off: {exception}");

    private void Awake()
    {
        Log = Logger;
        Settings.Bind(Config);
        Features.Start(Config);
        new Harmony("HostEssentials.MenuKit").CreateClassProcessor(typeof(MenuKit)).Patch();
        var runner = new GameObject("HostEssentials Runner");
        DontDestroyOnLoad(runner);
        runner.AddComponent<Runner>();
    }
}
