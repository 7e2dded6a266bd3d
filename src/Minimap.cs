/*
 * Draws the map camera's render texture as a screen overlay. When the player has not opened the
 * map itself, this feature switches it on and records that in forcedMap so it can close it again.
 * Tick handles keys and, while a level is in its main state, caches the camera and texture, sets
 * the camera zoom and keeps the map marker on a spectated player. For the top-left corner it also
 * moves the task and goal indicators. Gui draws only what Tick cached. A transpiler on the name
 * checker swaps its reads of Map.Active for MapHidesNames, so names stay visible under a forced
 * map.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace HostEssentials;

/// <summary>
/// Shows the map camera's picture as a minimap in a corner of the screen.
/// The camera texture is drawn directly instead of moving the camera.
/// </summary>
internal sealed class Minimap : Feature
{
    /// <summary>
    /// Matched against object names exactly, with inactive cameras included in the search.
    /// </summary>
    private const string MapCameraName = "Dirt Finder Map Camera";

    /// <summary>
    /// Each zoom key press divides or multiplies the orthographic size by this value, so 10 becomes
    /// about 9.09 when zooming in and 11 when zooming out.
    /// </summary>
    private const float ZoomStep = 1.1f;

    /// <summary>
    /// How far the task and goal indicators move per pixel of minimap height.
    /// </summary>
    private const float HudShiftPerPixel = -0.31666666f;

    private static UnityEngine.Camera mapCamera;
    private static RenderTexture mapTexture;

    /// <summary>
    /// -1 means the camera's own size has not been captured yet. It is read once per level and put
    /// back on disable.
    /// </summary>
    private static float defaultZoom = -1f;

    /// <summary>
    /// Whether the minimap is switched off.
    /// </summary>
    private static bool hidden;

    /// <summary>
    /// Whether the map is shown by the mod rather than by the player, so it can be closed again.
    /// </summary>
    private static bool forcedMap;

    /// <summary>
    /// The positions of the task and goal indicators, to put them back.
    /// </summary>
    private static Vector2 haulPosition;
    private static Vector2 goalPosition;
    /// <summary>
    /// Set once the original positions are saved, so they are captured before the first shift only
    /// and restored only once.
    /// </summary>
    private static bool hudShifted;

    internal Minimap() : base("Minimap") { }

    protected override bool Wanted => Settings.Minimap.Value;

    protected override Type[] Patches => new[] { typeof(PlayerNamesPatch) };

    /// <summary>
    /// Replaces Map.Active reads in the name checker. An inactive map never hides names and a map
    /// the player opened does hide them, while a map forced on here hides them only while the map
    /// tool is out.
    /// </summary>
    internal static bool MapHidesNames(Map map) => map.Active && (!forcedMap || IsMapToolOpen());

    protected override void OnDisable()
    {
        // The map is closed only if this feature opened it and the player is not holding the map
        // tool. The captured zoom is written back before the caches are dropped.
        RestoreHud();

        var map = Map.Instance;
        if (map && forcedMap && !IsMapToolOpen())
            map.ActiveSet(false);
        if (mapCamera && defaultZoom > 0f)
            mapCamera.orthographicSize = defaultZoom;

        // Cleared so a later enable looks up the camera again and captures a fresh default size.
        mapCamera = null;
        mapTexture = null;
        defaultZoom = -1f;
        forcedMap = false;
    }

    internal override void Tick()
    {
        // Keys are ignored while chat is open, so typing does not toggle or zoom the minimap.
        if (!GameAccess.IsChatOpen)
            HandleKeys();

        // Outside a level the caches and the zoom capture are dropped, so the next level finds its
        // own camera and default size, and a map forced on here is closed as on disable.
        if (!InLevel())
        {
            if (forcedMap && Map.Instance && !IsMapToolOpen())
                Map.Instance.ActiveSet(false);
            mapCamera = null;
            mapTexture = null;
            defaultZoom = -1f;
            forcedMap = false;
            RestoreHud();
            return;
        }

        // Unity's bool treats a destroyed camera as missing, so a camera lost with its scene is
        // searched for again.
        if (!mapCamera)
            mapCamera = FindMapCamera();

        var mapTool = IsMapToolOpen();

        var map = Map.Instance;
        if (map)
        {
            // A map the player opened is already active, so it is never marked as forced and is
            // never closed here.
            if (!hidden && !map.Active)
            {
                map.ActiveSet(true);
                forcedMap = true;
            }
            else if (hidden && forcedMap && !mapTool)
            {
                map.ActiveSet(false);
                forcedMap = false;
            }
        }

        if (mapCamera)
        {
            if (defaultZoom < 0f)
                defaultZoom = mapCamera.orthographicSize;

            // The map tool and the hidden state get the default size, so the player's full map
            // view is unchanged. Otherwise the configured zoom is used, and Approximately avoids
            // rewriting a size already set.
            var zoom = mapTool || hidden ? defaultZoom : Settings.MinimapZoom.Value;
            if (!Mathf.Approximately(mapCamera.orthographicSize, zoom))
                mapCamera.orthographicSize = zoom;

            // activeTexture is preferred over targetTexture. If neither is set, the last texture
            // found stays cached.
            var texture = mapCamera.activeTexture ? mapCamera.activeTexture : mapCamera.targetTexture;
            if (texture)
                mapTexture = texture;
        }

        if (!hidden)
            FollowSpectatedPlayer();

        // Only the top-left corner shifts the indicators. Every other corner, and the hidden
        // state, put them back.
        if (!hidden && Settings.MinimapCorner.Value == MinimapCorner.TopLeft)
            ShiftHud();
        else
            RestoreHud();
    }

    internal override void Gui()
    {
        // Skipped while the map tool is open, so the full map is not covered by its own copy.
        if (hidden || !mapTexture || !InLevel() || IsMapToolOpen())
            return;

        var width = Settings.MinimapWidth.Value;
        var height = Settings.MinimapHeight.Value;
        var margin = Settings.MinimapMargin.Value;

        float x, y;
        // GUI coordinates start at the top-left. The top placements sit twice the margin down, and
        // the middle ones are centred. For example, a screen 1080 high and a minimap 200 high give
        // y = 440. The default branch is the top-right placement.
        switch (Settings.MinimapCorner.Value)
        {
            case MinimapCorner.TopLeft:
                x = margin;
                y = margin * 2f;
                break;
            case MinimapCorner.MiddleLeft:
                x = margin;
                y = (Screen.height - height) / 2f;
                break;
            case MinimapCorner.MiddleRight:
                x = Screen.width - width - margin;
                y = (Screen.height - height) / 2f;
                break;
            default:
                x = Screen.width - width - margin;
                y = margin * 2f;
                break;
        }

        // GUI.color tints every later draw, so the old colour is saved and restored. Only alpha
        // comes from the opacity setting.
        var color = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, Settings.MinimapOpacity.Value);
        GUI.DrawTexture(new Rect(x, y, width, height), mapTexture, ScaleMode.StretchToFill, false);
        GUI.color = color;
    }

    /// <summary>
    /// The zoom keys change the stored setting, not the camera, and Tick applies it. A smaller
    /// orthographic size shows less area, so dividing zooms in.
    /// </summary>
    private static void HandleKeys()
    {
        if (Settings.MinimapToggleKey.Value.IsDown())
            hidden = !hidden;

        if (Settings.MinimapZoomInKey.Value.IsDown())
            Settings.MinimapZoom.Value /= ZoomStep;

        if (Settings.MinimapZoomOutKey.Value.IsDown())
            Settings.MinimapZoom.Value *= ZoomStep;
    }

    /// <summary>
    /// Needs a level run and the game director in its main state. In any other state Tick drops its
    /// caches and Gui draws nothing.
    /// </summary>
    private static bool InLevel() => SemiFunc.RunIsLevel()
                                     && GameDirector.instance
                                     && GameDirector.instance.currentState == GameDirector.gameState.Main;

    /// <summary>
    /// Whether the player is using the map tool.
    /// </summary>
    private static bool IsMapToolOpen()
    {
        var avatar = PlayerAvatar.instance;
        // Each link is checked with Unity's bool, so a missing avatar, visuals or arm gives false
        // instead of throwing.
        var rightArm = avatar && avatar.playerAvatarVisuals ? Game.RightArm(avatar.playerAvatarVisuals) : null;
        var controller = rightArm ? rightArm.mapToolController : null;
        return controller && Game.MapToolActive(controller);
    }

    private static UnityEngine.Camera FindMapCamera()
    {
        // Returns the first camera with the matching name, or null so Tick searches again next
        // frame.
        foreach (var camera in UnityEngine.Object.FindObjectsByType<UnityEngine.Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (camera.name == MapCameraName)
                return camera;
        }

        return null;
    }

    /// <summary>
    /// Keeps the local map marker on the spectated player.
    /// </summary>
    private static void FollowSpectatedPlayer()
    {
        var avatar = PlayerAvatar.instance;
        var spectate = SpectateCamera.instance;
        var marker = DirtFinderMapPlayer.Instance;
        // Acts only while the local player is spectating, the spectate camera is in its normal
        // state and a map marker exists.
        if (!avatar || !Game.Spectating(avatar) || !spectate || !spectate.CheckState(SpectateCamera.State.Normal) || !marker)
            return;

        var markerTransform = Game.MapPlayerMarker(marker);
        if (!markerTransform)
            return;

        var watched = Game.SpectatedPlayer(spectate);
        // With no watched player, the marker follows the spectate camera itself.
        var target = watched ? watched.transform : spectate.transform;

        markerTransform.position = target.position;
        // Only the yaw is kept, so the marker turns flat on the map.
        markerTransform.rotation = Quaternion.Euler(0f, target.rotation.eulerAngles.y, 0f);

        if (watched)
            Game.LastNavmeshPosition(avatar) = Game.LastNavmeshPosition(watched);
    }

    /// <summary>
    /// Moves the task and goal indicators below the minimap.
    /// </summary>
    private static void ShiftHud()
    {
        if (!HaulUI.instance || !GoalUI.instance)
            return;

        // The base is captured only once, so repeated Ticks apply the shift to the original
        // positions instead of piling up.
        if (!hudShifted)
        {
            haulPosition = HaulUI.instance.showPosition;
            goalPosition = GoalUI.instance.showPosition;
            hudShifted = true;
        }

        // The offset grows with minimap height, for example 200 × -0.31666666 ≈ -63.3 on y.
        var shift = Settings.MinimapHeight.Value * HudShiftPerPixel;
        HaulUI.instance.showPosition = new Vector2(haulPosition.x, haulPosition.y + shift);
        GoalUI.instance.showPosition = new Vector2(goalPosition.x, goalPosition.y + shift);
    }

    private static void RestoreHud()
    {
        if (!hudShifted)
            return;

        // The flag is cleared first, and positions are written back only to indicator instances
        // that still exist.
        hudShifted = false;
        if (HaulUI.instance)
            HaulUI.instance.showPosition = haulPosition;
        if (GoalUI.instance)
            GoalUI.instance.showPosition = goalPosition;
    }

    private static class Game
    {
        /// <summary>
        /// Named field accessors that return a ref into the given instance, so the code below can
        /// both read and assign through them.
        /// </summary>
        internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> Spectating = AccessTools.FieldRefAccess<PlayerAvatar, bool>("spectating");
        internal static readonly AccessTools.FieldRef<PlayerAvatar, Vector3> LastNavmeshPosition = AccessTools.FieldRefAccess<PlayerAvatar, Vector3>("LastNavmeshPosition");
        internal static readonly AccessTools.FieldRef<SpectateCamera, PlayerAvatar> SpectatedPlayer = AccessTools.FieldRefAccess<SpectateCamera, PlayerAvatar>("player");
        internal static readonly AccessTools.FieldRef<DirtFinderMapPlayer, Transform> MapPlayerMarker = AccessTools.FieldRefAccess<DirtFinderMapPlayer, Transform>("PlayerTransform");
        internal static readonly AccessTools.FieldRef<MapToolController, bool> MapToolActive = AccessTools.FieldRefAccess<MapToolController, bool>("Active");
        internal static readonly AccessTools.FieldRef<PlayerAvatarVisuals, PlayerAvatarRightArm> RightArm = AccessTools.FieldRefAccess<PlayerAvatarVisuals, PlayerAvatarRightArm>("playerAvatarRightArm");
    }

    /// <summary>
    /// Lets player names show while the map is only up for the minimap.
    /// </summary>
    [HarmonyPatch(typeof(PlayerNameChecker), "Update")]
    private static class PlayerNamesPatch
    {
        private static readonly System.Reflection.FieldInfo ActiveField = GameAccess.Require(AccessTools.Field(typeof(Map), nameof(Map.Active)), $"{nameof(Map)}.{nameof(Map.Active)}");
        private static readonly System.Reflection.MethodInfo Replacement = AccessTools.Method(typeof(Minimap), nameof(MapHidesNames));

        /// <summary>
        /// Every load of Map.Active in Update becomes a static call to MapHidesNames. The call
        /// takes the same Map reference the field load would have taken and pushes a bool in its
        /// place, so the stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                if (instruction.LoadsField(ActiveField))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = Replacement;
                }

                yield return instruction;
            }
        }
    }
}
