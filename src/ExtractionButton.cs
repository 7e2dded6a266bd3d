/*
 * Shows a copy of the shop's extraction station at the active extraction point and lets the local
 * player press its button. When an extraction point runs ShopSetup outside the shop, the patch
 * copies its shop station once and stores it per point. Tick runs each frame and picks the current
 * point's copy only while the point is Active and the host has the confirmation property. It keeps
 * only that copy visible and animates it. A Rotate press while aiming at it confirms directly on
 * the host or single player, or sends the point's view ID to the master client otherwise.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostEssentials;

/// <summary>
/// Extraction confirmation is only enforced when the host has it. This puts a copy of
/// the shop's extraction station at the active extraction point. Pressing its button
/// confirms the point, or asks the host to.
/// </summary>
internal static class ExtractionButton
{
    /// <summary>
    /// Sent reliably and only to the master client, with the extraction point's PhotonView ID as
    /// payload.
    /// </summary>
    internal const byte PressEventCode = 176;

    private static readonly AccessTools.FieldRef<PhysGrabber, Camera> GrabCamera =
        AccessTools.FieldRefAccess<PhysGrabber, Camera>("playerCamera");
    private static readonly AccessTools.FieldRef<PhysGrabber, LayerMask> GrabMask =
        AccessTools.FieldRefAccess<PhysGrabber, LayerMask>("mask");
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly Color PressColor = new Color(1f, 0.5f, 0f);
    /// <summary>
    /// Widens the aim hull by this much on each side, since Bounds.Expand takes the total growth.
    /// </summary>
    private const float AimPadding = 0.15f;

    /// <summary>
    /// The copy is placed so that its pedestal child lands at PedestalPosition in the shop
    /// station's parent space.
    /// </summary>
    private const string PedestalName = "Extraction Point Side Button";
    private static readonly Vector3 PedestalPosition = new(1.99f, 0f, 1.13f);
    private const float StationScale = 0.7f;

    /// <summary>
    /// Kept inactive, hidden and across scene loads; copies are instantiated under it so they start
    /// inactive while being stripped.
    /// </summary>
    private static GameObject holder;

    private sealed class Station
    {
        internal GameObject Root;
        internal Transform Button;
        internal Renderer[] ButtonRenderers;
        internal Material ButtonMaterial;
        internal UnityEngine.Light Light;
        // -1 idle, 0..1 while the press animation plays. Ready is null until the first
        // Animate, so the first frame is not skipped for matching the hidden state.
        internal float PressEval = -1f;
        internal bool? Ready;
    }

    /// <summary>
    /// One copy per extraction point; entries stay until their point is destroyed.
    /// </summary>
    private static readonly Dictionary<ExtractionPoint, Station> stations = new();
    /// <summary>
    /// The copy currently active, so switching hides the previous one.
    /// </summary>
    private static Station shown;
    private static bool copyFailureReported;

    internal static void Tick()
    {
        ExtractionPoint point = ExtractionConfirm.CurrentPoint();
        // Copies show only while the point is Active.
        if (point && GameAccess.PointState(point) != ExtractionPoint.State.Active)
            point = null;
        Station station = point && HostHolds() && stations.TryGetValue(point, out Station found) && found.Root
            ? found : null;
        Show(station);
        if (station == null)
            return;
        Animate(station, point.buttonPressAnimationCurve, ExtractionConfirm.GoalReached(point));
        // Presses are ignored while chat is open.
        if (!GameAccess.IsChatOpen && SemiFunc.InputDown(InputKey.Rotate) && IsAimedAt(station))
            Press(station, point);
    }

    internal static void HideAll() => Show(null);

    private static void Show(Station station)
    {
        // Does nothing when the same copy is asked for again, so this is cheap to call every
        // frame.
        if (station == shown)
            return;
        // A copy destroyed with its scene is skipped rather than deactivated.
        if (shown != null && shown.Root)
            shown.Root.SetActive(false);
        shown = station;
        if (station != null)
            station.Root.SetActive(true);
    }

    private static bool HostHolds()
    {
        // Single player needs no host check; in multiplayer the master client must advertise the
        // confirmation property.
        if (!SemiFunc.IsMultiplayer())
            return true;
        Player master = PhotonNetwork.MasterClient;
        return master != null && master.CustomProperties.ContainsKey(ExtractionConfirm.HoldKey);
    }

    /// <summary>
    /// Tested against the button's hull.
    /// </summary>
    private static bool IsAimedAt(Station station)
    {
        PhysGrabber grabber = PhysGrabber.instance;
        Camera camera = grabber ? GrabCamera(grabber) : null;
        PlayerAvatar avatar = PlayerAvatar.instance;
        // A dead player or a missing grab camera cannot press.
        if (!camera || !avatar || GameAccess.DeadSet(avatar))
            return false;
        var ray = new Ray(camera.transform.position, camera.transform.forward);
        Bounds hull = Combined(station.ButtonRenderers);
        hull.Expand(AimPadding * 2f);
        // The ray must hit the hull within the player's grab range.
        if (!hull.IntersectRay(ray, out float distance) || distance > grabber.grabRange)
            return false;
        // Anything on the grab mask between camera and button blocks the press; the copy has no
        // colliders, so it cannot block itself.
        return !Physics.Raycast(ray, distance, GrabMask(grabber), QueryTriggerInteraction.Ignore);
    }

    private static void Press(Station station, ExtractionPoint point)
    {
        station.PressEval = 0f;
        // Squashes the button at once; Animate then raises it back.
        station.Button.localScale = new Vector3(1f, 0.1f, 1f);
        point.soundButton.Play(station.Button.position);
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            ExtractionConfirm.Confirm(point);
        }
        else
        {
            PhotonNetwork.RaiseEvent(PressEventCode, point.GetComponent<PhotonView>().ViewID,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }
    }

    /// <summary>
    /// Either plays the press animation or, when idle, shows whether the goal is reached: white
    /// emission and light on when ready, black and light off when not.
    /// </summary>
    private static void Animate(Station station, AnimationCurve curve, bool ready)
    {
        if (station.PressEval >= 0f)
        {
            // Advances at two units per second, so a press lasts about half a second.
            station.PressEval = Mathf.Clamp01(station.PressEval + Time.deltaTime * 2f);
            float eval = curve.Evaluate(station.PressEval);
            station.ButtonMaterial.SetColor(EmissionColor,
                Color.Lerp(PressColor, Color.white, eval));
            station.Button.localScale = new Vector3(1f, Mathf.Clamp(eval, 0.5f, 1f), 1f);
            if (station.PressEval >= 1f)
            {
                station.PressEval = -1f;
                // Clearing Ready makes the idle branch reapply the ready look on the next frame,
                // replacing the press colors.
                station.Ready = null;
            }
            return;
        }
        // The idle look is only rewritten when readiness changes.
        if (station.Ready == ready)
            return;
        station.Ready = ready;
        station.ButtonMaterial.SetColor(EmissionColor, ready ? Color.white : Color.black);
        if (station.Light)
            station.Light.enabled = ready;
    }

    /// <summary>
    /// Needs at least one renderer, as it starts from the first one's bounds.
    /// </summary>
    private static Bounds Combined(Renderer[] renderers)
    {
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
            bounds.Encapsulate(renderers[i].bounds);
        return bounds;
    }

    /// <summary>
    /// Copies the source station, without its behaviours and colliders, next to the
    /// source and scaled down.
    /// </summary>
    private static Station Copy(Transform source, Transform sourceButton)
    {
        string buttonPath = PathBelow(source, sourceButton);
        if (buttonPath == null)
            return null;
        if (!holder)
        {
            holder = new GameObject("HostEssentials Stations");
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(holder);
        }
        // Instantiating under the inactive holder keeps the copy inactive while its behaviours and
        // colliders are removed.
        GameObject copy = Object.Instantiate(source.gameObject, holder.transform);
        Strip(copy);
        copy.SetActive(false);
        // Moved next to the source with local values kept, then given the source's rotation and
        // 0.7 of its scale.
        copy.transform.SetParent(source.parent, false);
        copy.transform.localRotation = source.localRotation;
        copy.transform.localScale = source.localScale * StationScale;
        Transform copyPedestal = copy.transform.Find(PedestalName);
        // Subtracting the rotated, scaled pedestal offset puts the pedestal exactly at
        // PedestalPosition; without a pedestal the copy takes the source's position.
        copy.transform.localPosition = copyPedestal
            ? PedestalPosition - copy.transform.localRotation
                * Vector3.Scale(copy.transform.localScale, copyPedestal.localPosition)
            : source.localPosition;
        // The button is found in the copy by its path below the source.
        Transform button = copy.transform.Find(buttonPath);
        // The aim hull covers the button's whole top-level part below the copy.
        Transform topPart = button;
        while (topPart.parent != copy.transform)
            topPart = topPart.parent;
        return new Station
        {
            Root = copy,
            Button = button,
            ButtonMaterial = button.GetComponent<Renderer>().material,
            Light = copy.GetComponentInChildren<UnityEngine.Light>(true),
            ButtonRenderers = topPart.GetComponentsInChildren<MeshRenderer>(true),
        };
    }

    /// <summary>
    /// Builds a slash-separated path up to the root, e.g. root S with child S/Base/Button gives
    /// "Base/Button"; returns null if the child is not below the root.
    /// </summary>
    private static string PathBelow(Transform root, Transform child)
    {
        string path = child.name;
        for (Transform parent = child.parent; parent; parent = parent.parent)
        {
            if (parent == root)
                return path;
            path = parent.name + "/" + path;
        }
        return null;
    }

    /// <summary>
    /// Leaves only meshes, materials and lights, so the copy runs no game logic and blocks no
    /// physics.
    /// </summary>
    private static void Strip(GameObject root)
    {
        MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = behaviours.Length - 1; i >= 0; i--)
            Object.DestroyImmediate(behaviours[i]);
        foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(collider);
    }

    [HarmonyPatch(typeof(ExtractionPoint), "ShopSetup")]
    internal static class ShopSetupPatch
    {
        // A station whose gameObject was destroyed between rounds is replaced rather
        // than shown: the dictionary would otherwise name it as already made.
        private static void Prefix(ExtractionPoint __instance)
        {
            // Skipped in the shop, without a shop station or button, when confirmation is left to
            // another mod, or when a live copy already exists.
            if (SemiFunc.RunIsShop() || !__instance.shopStation || !__instance.shopButton
                || ExtractionConfirm.LeftToOtherMod
                || (stations.TryGetValue(__instance, out Station existing) && existing.Root))
                return;
            try
            {
                // Entries whose extraction point was destroyed are dropped before a new copy is
                // added.
                stations.RemoveWhere(entry => !entry.Key);
                Station station = Copy(__instance.shopStation, __instance.shopButton);
                if (station != null)
                    stations[__instance] = station;
            }
            catch (System.Exception e)
            {
                // Reported once.
                if (!copyFailureReported)
                {
                    copyFailureReported = true;
                    Plugin.Log.LogError(e);
                }
            }
        }
    }
}
