/*
 * On the host, a prefix on ChangeLevel catches failed level changes. If the failed level is the
 * arena, the current save is marked to reopen. If the team is wiped in a level, writing the save
 * is blocked; with SkipArena set, the save is instead reopened at once and the change is turned
 * into a normal run level. The finalizer lifts the block and, when a reopen is marked, reloads the
 * save, keeps the moon flag and syncs stats. The next level generator start reloads once more and
 * syncs again. Save deletion is allowed only when leaving before any completed level and outside
 * the arena.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace HostEssentials;

/// <summary>
/// Keeps the current save when the team is wiped, and reopens it when the arena ends, or right
/// away when the arena is skipped.
/// </summary>
internal sealed class SaveProtection : Feature
{
    /// <summary>
    /// Whether writing the save is blocked during the current level change.
    /// </summary>
    private static bool saveBlocked;

    /// <summary>
    /// Whether the save is reopened once the current level change is done.
    /// </summary>
    private static bool restoreAfterSwitch;

    /// <summary>
    /// The save reopened again when the next level generator starts.
    /// </summary>
    private static string pendingSave;

    internal SaveProtection() : base("SaveProtection") { }

    protected override bool Wanted => Settings.KeepSave.Value;

    protected override Type[] Patches => new[]
    {
        typeof(ChangeLevelPatch),
        typeof(LevelStartPatch),
        typeof(SaveDeleteCheckPatch),
        typeof(SaveFileSavePatch),
    };

    protected override void OnDisable()
    {
        // Otherwise the old save's reopening could fire on the next load, or the save could be
        // left unwritable once the feature is switched off.
        saveBlocked = false;
        restoreAfterSwitch = false;
        pendingSave = null;
    }

    /// <summary>
    /// The save of the current run, if its file is there.
    /// </summary>
    private static string FindSave()
    {
        // A save counts only if its name is set and persistentDataPath/saves/name/name.es3 exists.
        // Otherwise ChangeLevelPatch does nothing.
        var name = Game.SaveFileCurrent(StatsManager.instance);
        return string.IsNullOrEmpty(name)
               || !System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, "saves", name, name + ".es3"))
            ? null
            : name;
    }

    /// <summary>
    /// Reopens a save during a run: wipes the in memory stats, then loads again.
    /// </summary>
    private static void Restore(string save)
    {
        StatsManager.instance.ResetAllStats();
        StatsManager.instance.LoadGame(save, null);
    }

    private static class Game
    {
        internal static readonly AccessTools.FieldRef<StatsManager, string> SaveFileCurrent = AccessTools.FieldRefAccess<StatsManager, string>("saveFileCurrent");
        internal static readonly AccessTools.FieldRef<RunManager, bool> MoonLevelChanged = AccessTools.FieldRefAccess<RunManager, bool>("moonLevelChanged");
    }

    /// <summary>
    /// Catches a failed level on the master client before the level changes.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel))]
    private static class ChangeLevelPatch
    {
        private static void Prefix(RunManager __instance, ref bool _completedLevel, ref bool _levelFailed, ref RunManager.ChangeLevelType _changeLevelType, out bool? __state, bool __runOriginal)
        {
            // __state carries the moon-changed flag to the finalizer only in the arena case and
            // stays null otherwise. A false __runOriginal means an earlier prefix already skipped
            // the method.
            __state = null;
            if (!__runOriginal || !SemiFunc.IsMasterClientOrSingleplayer() || !_levelFailed || GameAccess.Restarting(__instance))
                return;

            var save = FindSave();
            if (save == null)
                return;

            var level = __instance.levelCurrent;
            if (SemiFunc.IsLevelArena(level))
            {
                //The arena is over, so the save is reopened.
                __state = Game.MoonLevelChanged(__instance);
                pendingSave = save;
                restoreAfterSwitch = true;

                Plugin.Log.LogInfo($"Arena over, the run continues from save '{save}'.");
            }
            else if (SemiFunc.RunIsLevel(level) && level != __instance.levelRecording)
            {
                //The team was wiped in a level.
                saveBlocked = true;
                if (!Settings.SkipArena.Value)
                    Plugin.Log.LogInfo($"Team wiped, save '{save}' is kept for after the arena.");
                else
                {
                    // Loaded now, again in the finalizer and again at the next level generator
                    // start, so stats touched by the level change are loaded from the save
                    // afterwards.
                    Restore(save);
                    pendingSave = save;
                    restoreAfterSwitch = true;

                    //The level change goes on as a normal run level instead of a failed one.
                    _completedLevel = false;
                    _levelFailed = false;
                    _changeLevelType = RunManager.ChangeLevelType.RunLevel;
                    Plugin.Log.LogInfo($"Team wiped, the level restarts from save '{save}'.");
                }
            }
        }

        /// <summary>
        /// Harmony runs a finalizer even when ChangeLevel throws, so the block is always lifted.
        /// restoreAfterSwitch is cleared before Restore, so a failing load is not retried here.
        /// </summary>
        private static void Finalizer(RunManager __instance, bool? __state)
        {
            saveBlocked = false;
            if (!restoreAfterSwitch)
                return;

            restoreAfterSwitch = false;
            Restore(pendingSave);
            if (__state.HasValue)
            {
                //The moon level follows the restored save, while the changed flag keeps its value
                //from before the level change.
                __instance.UpdateMoonLevel();
                Game.MoonLevelChanged(__instance) = __state.Value;
            }
            // Pushes the restored stats to the other clients.
            if (SemiFunc.IsMultiplayer())
                SemiFunc.StatSyncAll();
        }
    }

    /// <summary>
    /// Reopens the pending save once more when the next level generator starts.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "Start")]
    private static class LevelStartPatch
    {
        private static void Prefix()
        {
            // Only the host reloads. Clearing pendingSave makes this a single extra reload per
            // marked save.
            if (pendingSave == null || !SemiFunc.IsMasterClientOrSingleplayer())
                return;

            Restore(pendingSave);
            pendingSave = null;
            //The other clients get the restored stats again.
            if (SemiFunc.IsMultiplayer())
                Net.SyncStats();
        }
    }

    /// <summary>
    /// On the master client, lets the save be deleted only when leaving the game before any level
    /// was completed and outside the arena.
    /// </summary>
    [HarmonyPatch(typeof(DataDirector), nameof(DataDirector.SaveDeleteCheck))]
    private static class SaveDeleteCheckPatch
    {
        /// <summary>
        /// Returning false skips the game's check, so on the host the save is kept unless the
        /// player leaves with no level completed and outside the arena. Clients always run the
        /// original.
        /// </summary>
        private static bool Prefix(bool _leaveGame) => !SemiFunc.IsMasterClientOrSingleplayer() || (_leaveGame && RunManager.instance.levelsCompleted == 0 && !SemiFunc.RunIsArena());
    }

    /// <summary>
    /// Stops the save being written while it is blocked.
    /// </summary>
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveFileSave))]
    private static class SaveFileSavePatch
    {
        /// <summary>
        /// Returning false skips SaveFileSave entirely while a wiped level's change is in progress.
        /// </summary>
        private static bool Prefix() => !saveBlocked;
    }
}
