/*
 * On the host, this holds each extraction point outside the shop until it is confirmed, then lets
 * it succeed at once. A confirm can come from the confirm key in Tick, a chat word seen by
 * ChatPatch, or a photon event carrying a view id. Each of these goes through Confirm, which
 * stores the point in the static confirmedPoint only when it is the current, active point with its
 * goal met. HaulCheckerPatch reads that field before every HaulChecker run to choose the point's
 * success delay, and clears it once the point heads into SuccessDelay. The feature stands down on
 * non-host clients and whenever the other confirm plugin is loaded.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostEssentials;

// Holds an extraction point back until the host confirms it. The host confirms with a key or a
// chat word, and other players' requests arrive as a photon event. A chat word can also cancel.
internal sealed class ExtractionConfirm : Feature
{
    // Set on the local player while the feature runs, cleared when it is turned off.
    internal const string HoldKey = "HostEssentials.ExtractionConfirm";

    /// <summary>
    /// This is the plugin GUID looked up in the chainloader; when that plugin is loaded,
    /// LeftToOtherMod makes Tick and HaulCheckerPatch skip their work.
    /// </summary>
    private const string OtherConfirmMod = "com.github.examplemodder.ExtractionPointConfirmButton";

    /// <summary>
    /// This is written into successDelay on every HaulChecker run of a point that is not confirmed,
    /// while a confirmed point gets 0 instead.
    /// </summary>
    private const float HoldDelay = 1.5f;

    /// <summary>
    /// This is shared by Confirm, both HaulChecker hooks and OnDisable; only one point can be
    /// confirmed at a time, and a newer confirm replaces the older one.
    /// </summary>
    private static ExtractionPoint? confirmedPoint;
    /// <summary>
    /// It stays null until LeftToOtherMod is first read, then holds the result, so the plugin
    /// lookup and the warning happen only once.
    /// </summary>
    private static bool? otherConfirmModLoaded;

    internal ExtractionConfirm() : base("ExtractionConfirm") { }

    protected override bool Wanted => Settings.ExtractionConfirm.Value;

    protected override Type[] Patches => new[]
    {
        typeof(HaulCheckerPatch), typeof(ChatPatch), typeof(ExtractionButton.ShopSetupPatch)
    };

    /// <summary>
    /// Tick and OnDisable call into ExtractionButton directly, so that feature must be present.
    /// </summary>
    protected override Type[] Requires => new[] { typeof(ExtractionButton) };

    internal static bool LeftToOtherMod
    {
        get
        {
            // The first read does the lookup and every later read returns the cached answer.
            if (otherConfirmModLoaded == null)
            {
                otherConfirmModLoaded = Chainloader.PluginInfos.ContainsKey(OtherConfirmMod);
                if (otherConfirmModLoaded.Value)
                {
                    Plugin.Log.LogWarning("ExtractionPointConfirmButton is installed; extraction confirm turned off.");
                }
            }
            return otherConfirmModLoaded.Value;
        }
    }

    /// <summary>
    /// Clearing confirmedPoint keeps a stale confirm from carrying over if the feature is enabled
    /// again.
    /// </summary>
    protected override void OnDisable()
    {
        confirmedPoint = null;
        ExtractionButton.HideAll();

        if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(HoldKey))
        {
            // In Photon, a custom property set to null is removed from the player, so other
            // clients stop seeing HoldKey.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { HoldKey, null } });
        }
    }

    internal override void Tick()
    {
        // This runs before the host check, so the button logic ticks on every client.
        ExtractionButton.Tick();

        if (!SemiFunc.IsMasterClientOrSingleplayer() || LeftToOtherMod)
        {
            return;
        }

        // The key is ignored while chat is open, so typing the key's letter into chat does not
        // confirm.
        if (!GameAccess.IsChatOpen
            && Settings.ConfirmKey.Value.IsDown())
        {
            Confirm(CurrentPoint());
        }

        // The ContainsKey check sends the property only when it is missing, not every frame; it
        // also publishes again after joining a new room.
        if (PhotonNetwork.InRoom && !PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey(HoldKey))
        {
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { HoldKey, true } });
        }
    }

    internal override void OnEvent(EventData photonEvent)
    {
        // Only the master client handles the event, and only when its payload is an int view id;
        // any other payload is dropped.
        if (photonEvent.Code != ExtractionButton.PressEventCode || !PhotonNetwork.IsMasterClient
            || photonEvent.CustomData is not int viewId)
        {
            return;
        }

        var view = PhotonView.Find(viewId);
        // Unity's bool test turns a view that is missing or destroyed into a null point. A
        // requested point still has to pass every check in Confirm.
        Confirm(view ? view.GetComponent<ExtractionPoint>() : null);
    }

    internal static ExtractionPoint? CurrentPoint()
    {
        var director = RoundDirector.instance;
        var point = director ? GameAccess.PointCurrent(director) : null;
        // This returns null when there is no round director, no current point, or the current
        // point is the shop's.
        return point && !GameAccess.PointIsShop(point) ? point : null;
    }

    // One truth for every path: a point cannot succeed while its goal is unmet, whatever asked.
    internal static bool GoalReached(ExtractionPoint point)
    {
        // For example, with haulGoal 5000 a haul of 5200 gives -200, which passes, while a haul of
        // 4800 gives 200 and fails. Nothing passes before the goal flag is set.
        return Game.GoalFetched(point)
            && point.haulGoal - GameAccess.PointHaul(point) <= 0;
    }

    /// <summary>
    /// This only records the point; the delay is actually dropped later, inside the HaulChecker
    /// prefix.
    /// </summary>
    internal static void Confirm(ExtractionPoint? point)
    {
        if (!point || point != CurrentPoint()
            || GameAccess.PointState(point) != ExtractionPoint.State.Active
            || !GoalReached(point))
        {
            return;
        }

        confirmedPoint = point;
    }

    private static void OnChat(string message)
    {
        // A null or all-whitespace message stops here; otherwise word is the trimmed text.
        if (message?.Trim() is not { Length: > 0 } word)
        {
            return;
        }

        // Both words are compared trimmed and case-insensitively; if they are set to the same
        // word, confirm wins because it is checked first.
        if (string.Equals(word, Settings.ConfirmWord.Value.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Confirm(CurrentPoint());
        }
        else if (string.Equals(word, Settings.CancelWord.Value.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            Cancel();
        }
    }

    private static void Cancel()
    {
        var point = CurrentPoint();
        if (!point)
        {
            return;
        }

        var state = GameAccess.PointState(point);
        // Only these three states are sent back to Idle; a point in any other state is left as it
        // is.
        if (state == ExtractionPoint.State.Extracting
            || state == ExtractionPoint.State.SuccessDelay
            || state == ExtractionPoint.State.Fail)
        {
            Game.StateSet(point, ExtractionPoint.State.Idle);
        }
    }

    private static class Game
    {
        /// <summary>
        /// These bindings are made once, when the class is first used, to private members of
        /// ExtractionPoint.
        /// </summary>
        internal static readonly AccessTools.FieldRef<ExtractionPoint, float> SuccessDelay =
            AccessTools.FieldRefAccess<ExtractionPoint, float>("successDelay");

        internal static readonly AccessTools.FieldRef<ExtractionPoint, bool> GoalFetched =
            AccessTools.FieldRefAccess<ExtractionPoint, bool>("haulGoalFetched");

        /// <summary>
        /// nameof(Game.StateSet) gives "StateSet", so this binds ExtractionPoint's own StateSet
        /// method as an open delegate that takes the point as its first argument.
        /// </summary>
        internal static readonly Action<ExtractionPoint, ExtractionPoint.State> StateSet =
            AccessTools.MethodDelegate<Action<ExtractionPoint, ExtractionPoint.State>>(
                GameAccess.Require<MethodInfo>(
                    AccessTools.Method(typeof(ExtractionPoint), nameof(Game.StateSet)),
                    $"{nameof(ExtractionPoint)}.{nameof(Game.StateSet)}"));
    }

    [HarmonyPatch(typeof(ExtractionPoint), "HaulChecker")]
    private static class HaulCheckerPatch
    {
        private static void Prefix(ExtractionPoint __instance)
        {
            // Clients, the shop's point and the case where the other plugin is loaded all keep the
            // game's own delay.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || GameAccess.PointIsShop(__instance)
                || LeftToOtherMod)
            {
                return;
            }

            // Taken back if the goal slipped away, so the first trigger after never inherits it.
            if (__instance == confirmedPoint && !GoalReached(__instance))
            {
                confirmedPoint = null;
            }

            // Because this is rewritten before every run, an unconfirmed point keeps getting
            // HoldDelay, and a confirmed one gets 0.
            Game.SuccessDelay(__instance) = __instance == confirmedPoint ? 0f : HoldDelay;
        }

        private static void Postfix(ExtractionPoint __instance)
        {
            // Once the point is headed into SuccessDelay the confirm is used up, so the next
            // extraction at that point needs a new one.
            if (__instance == confirmedPoint
                && GameAccess.PointStateNext(__instance) == ExtractionPoint.State.SuccessDelay)
            {
                confirmedPoint = null;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSpeak")]
    private static class ChatPatch
    {
        /// <summary>
        /// Harmony binds _message by matching the game method's parameter name, so the name must
        /// stay as it is. Only the host acts on the message, and only on its own avatar's words.
        /// </summary>
        private static void Postfix(PlayerAvatar __instance, string _message)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer() && __instance == PlayerAvatar.instance)
            {
                OnChat(_message);
            }
        }
    }
}
