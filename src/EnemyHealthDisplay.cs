/*
 * Shows damage numbers and a current/max health label for monsters hurt on the host. A Harmony
 * patch on Hurt measures the health lost and passes it to Show. In multiplayer it also sends view
 * ID, current, max and damage to the other players, whose OnEvent calls the same Show. Show
 * creates damage popups at once but only records them, and queues new labels. Tick then restyles
 * those popups and builds the queued labels. Each label counts down on its own and removes itself
 * from the shared labels map; death or zero health shortens that countdown.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HostEssentials;

internal sealed class EnemyHealthDisplay : Feature
{
    /// <summary>
    /// Same code for Broadcast and OnEvent; the payload is four ints in the order view ID, current
    /// health, maximum health, damage.
    /// </summary>
    private const byte HealthEventCode = 175;

    /// <summary>
    /// At most one live label per monster; EnemyHealthLabel.Update also removes its own entry when
    /// it expires.
    /// </summary>
    internal static readonly Dictionary<EnemyHealth, EnemyHealthLabel> labels = new();
    /// <summary>
    /// Popups created since the last Tick, each with the number it should show; Tick restyles each
    /// one once and then clears the map.
    /// </summary>
    private static readonly Dictionary<WorldSpaceUIValueLost, int> popupDamage = new();
    /// <summary>
    /// Latest current/max for monsters that have no label yet; a second hit before the next Tick
    /// overwrites the first, so only the newest numbers are used.
    /// </summary>
    private static readonly Dictionary<EnemyHealth, Vector2Int> pendingLabels = new();

    internal EnemyHealthDisplay() : base("EnemyHealthDisplay") { }

    protected override bool Wanted => true;

    protected override Type[] Patches => new[] { typeof(HurtPatch), typeof(DeathPatch) };

    protected override Type[] Requires => new[] { typeof(EnemyHealthAccess) };

    /// <summary>
    /// Turning a setting off drops what it would show; turning it back on shows nothing until the
    /// next hit.
    /// </summary>
    protected override void Reconfigure()
    {
        if (!Settings.EnemyHealth.Value)
            ClearLabels();
        if (!Settings.EnemyDamage.Value)
            popupDamage.Clear();
    }

    protected override void OnDisable()
    {
        ClearLabels();
        popupDamage.Clear();
    }

    /// <summary>
    /// Destroys live label objects and also forgets queued ones, so no label is built after the
    /// setting is turned off.
    /// </summary>
    private static void ClearLabels()
    {
        foreach (EnemyHealthLabel label in labels.Values)
        {
            if (label)
                UnityEngine.Object.Destroy(label.gameObject);
        }
        labels.Clear();
        pendingLabels.Clear();
    }

    internal override void Tick()
    {
        if (pendingLabels.Count > 0)
            CreatePendingLabels();
        if (popupDamage.Count == 0)
            return;
        Color color = Settings.ParseColor(Settings.EnemyDamageColor.Value, new Color(1f, 0.5f, 0f));
        foreach (var pair in popupDamage)
        {
            WorldSpaceUIValueLost popup = pair.Key;
            TextMeshProUGUI text = popup ? EnemyHealthAccess.PopupText(popup) : null;
            if (text)
            {
                // The popup's own stored value is shown with a minus sign, e.g. 30 becomes "-30".
                text.text = "-" + pair.Value;
                text.fontSize = Settings.EnemyDamageFontSize.Value;
                text.color = color;
                // Writes the popup's stored color field by reference as well, so it matches the
                // text color.
                EnemyHealthAccess.PopupColor(popup) = color;
            }
        }
        popupDamage.Clear();
    }

    internal override void OnEvent(EventData photonEvent)
    {
        // Only messages that Net.FromHost accepts for this code with four values get through; data
        // is laid out as in Broadcast.
        if (!Net.FromHost(photonEvent, HealthEventCode, 4, out int[] data))
            return;
        PhotonView view = PhotonView.Find(data[0]);
        EnemyHealth health = view ? view.GetComponent<EnemyHealth>() : null;
        if (health)
            Show(health, data[1], data[2], data[3]);
    }

    /// <summary>
    /// Drops any queued label and shortens a live one, so a dying monster gets no new label and its
    /// old one fades within FinishSeconds.
    /// </summary>
    internal static void Finish(EnemyHealth health)
    {
        pendingLabels.Remove(health);
        if (labels.TryGetValue(health, out EnemyHealthLabel label) && label)
            label.Finish();
    }

    private static void Show(EnemyHealth health, int current, int max, int damage)
    {
        Enemy enemy = EnemyHealthAccess.EnemyOf(health);
        if (!enemy || !enemy.CenterTransform)
            return;
        // The damage popup appears even for a killing blow, before the zero-health branch below.
        if (damage > 0 && Settings.EnemyDamage.Value)
            ShowDamage(enemy.CenterTransform.position, damage);
        // Zero or less counts as death: the label is finished instead of updated.
        if (current <= 0)
        {
            Finish(health);
            return;
        }
        if (!Settings.EnemyHealth.Value)
            return;
        if (labels.TryGetValue(health, out EnemyHealthLabel label) && label)
        {
            label.Refresh(current, max);
            return;
        }
        // Labels are built in Tick rather than here, which also runs inside the Hurt patch and the
        // event handler.
        pendingLabels[health] = new Vector2Int(current, max);
    }

    /// <summary>
    /// Entries whose monster or its center is gone are skipped; the map is cleared at the end
    /// anyway, so they are dropped rather than retried.
    /// </summary>
    private static void CreatePendingLabels()
    {
        foreach (var pair in pendingLabels)
        {
            EnemyHealth health = pair.Key;
            Enemy enemy = health ? EnemyHealthAccess.EnemyOf(health) : null;
            if (!enemy || !enemy.CenterTransform)
                continue;
            EnemyHealthLabel label = CreateLabel(health, enemy);
            if (label)
            {
                labels[health] = label;
                label.Refresh(pair.Value.x, pair.Value.y);
            }
        }
        pendingLabels.Clear();
    }

    private static void ShowDamage(Vector3 position, int damage)
    {
        WorldSpaceUIParent parent = WorldSpaceUIParent.instance;
        if (!parent)
            return;
        List<WorldSpaceUIValueLost> popups = EnemyHealthAccess.Popups(parent);
        // The new popup is found by list growth: if ValueLostCreate added nothing, no popup is
        // recorded for restyling.
        int previous = popups.Count;
        parent.ValueLostCreate(position, damage);
        if (popups.Count > previous)
        {
            WorldSpaceUIValueLost popup = popups[popups.Count - 1];
            popupDamage[popup] = EnemyHealthAccess.PopupValue(popup);
        }
    }

    private static EnemyHealthLabel CreateLabel(EnemyHealth health, Enemy enemy)
    {
        WorldSpaceUIParent parent = WorldSpaceUIParent.instance;
        if (!parent || !parent.TTSPrefab)
            return null;
        GameObject go = UnityEngine.Object.Instantiate(parent.TTSPrefab, parent.transform.position,
            parent.transform.rotation, parent.transform);
        // The text-to-speech prefab is reused for its text; its speech behaviour is removed at
        // once so only EnemyHealthLabel drives the object.
        var speech = go.GetComponent<WorldSpaceUITTS>();
        TextMeshProUGUI text = speech
            ? EnemyHealthAccess.SpeechText(speech)
            : go.GetComponentInChildren<TextMeshProUGUI>(true);
        if (speech)
            UnityEngine.Object.DestroyImmediate(speech);
        // Without a text component the object is discarded and no label is recorded.
        if (!text)
        {
            UnityEngine.Object.Destroy(go);
            return null;
        }
        go.SetActive(true);
        var label = go.AddComponent<EnemyHealthLabel>();
        label.Initialize(health, enemy, text);
        return label;
    }

    private static void Broadcast(EnemyHealth health, int current, int damage)
    {
        PhotonView view = health.GetComponent<PhotonView>();
        if (view)
            Net.SendToOthers(HealthEventCode, new[] { view.ViewID, current, health.health, damage });
    }

    [HarmonyPatch(typeof(EnemyHealth), "Hurt")]
    private static class HurtPatch
    {
        /// <summary>
        /// Health before the hit is carried to the Postfix through __state.
        /// </summary>
        private static void Prefix(EnemyHealth __instance, out int __state) =>
            __state = GameAccess.HealthCurrent(__instance);

        private static void Postfix(EnemyHealth __instance, int __state)
        {
            // Only the host measures damage; other players learn it through the health event.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;
            int current = GameAccess.HealthCurrent(__instance);
            // E.g. 100 before and 70 after gives damage 30; hits that heal or change nothing are
            // ignored.
            int damage = __state - current;
            if (damage <= 0)
                return;
            Show(__instance, current, __instance.health, damage);
            if (SemiFunc.IsMultiplayer())
                Broadcast(__instance, current, damage);
        }
    }

    [HarmonyPatch(typeof(EnemyHealth), "DeathRPC")]
    private static class DeathPatch
    {
        /// <summary>
        /// Covers deaths that do not pass through the zero-health branch in Show.
        /// </summary>
        private static void Postfix(EnemyHealth __instance) => Finish(__instance);
    }
}

/// <summary>
/// Reference accessors into the game's non-public fields by name; reading or assigning through them
/// works on the instance's field directly.
/// </summary>
internal static class EnemyHealthAccess
{
    internal static readonly AccessTools.FieldRef<EnemyHealth, Enemy> EnemyOf =
        AccessTools.FieldRefAccess<EnemyHealth, Enemy>("enemy");
    internal static readonly AccessTools.FieldRef<WorldSpaceUIChild, Vector3> WorldPosition =
        AccessTools.FieldRefAccess<WorldSpaceUIChild, Vector3>("worldPosition");
    internal static readonly AccessTools.FieldRef<WorldSpaceUITTS, TextMeshProUGUI> SpeechText =
        AccessTools.FieldRefAccess<WorldSpaceUITTS, TextMeshProUGUI>("text");
    internal static readonly AccessTools.FieldRef<WorldSpaceUIValueLost, TextMeshProUGUI> PopupText =
        AccessTools.FieldRefAccess<WorldSpaceUIValueLost, TextMeshProUGUI>("text");
    internal static readonly AccessTools.FieldRef<WorldSpaceUIValueLost, Color> PopupColor =
        AccessTools.FieldRefAccess<WorldSpaceUIValueLost, Color>("textColor");
    internal static readonly AccessTools.FieldRef<WorldSpaceUIValueLost, int> PopupValue =
        AccessTools.FieldRefAccess<WorldSpaceUIValueLost, int>("value");
    internal static readonly AccessTools.FieldRef<WorldSpaceUIParent, List<WorldSpaceUIValueLost>> Popups =
        AccessTools.FieldRefAccess<WorldSpaceUIParent, List<WorldSpaceUIValueLost>>("valueLostList");
}

/// <summary>
/// A monster's numbers above its head: current health out of maximum health.
/// </summary>
internal sealed class EnemyHealthLabel : WorldSpaceUIChild
{
    /// <summary>
    /// Labels are full size within 5 units of the camera, shrink and fade linearly, and vanish at
    /// 20.
    /// </summary>
    private const float FullSizeDistance = 5f;
    private const float HiddenDistance = 20f;
    private const float OffsetRefreshSeconds = 1f;
    private const float FinishSeconds = 0.5f;

    private EnemyHealth health;
    private Enemy enemy;
    private TextMeshProUGUI text;
    private Vector3 offset;
    private float offsetTimer;
    private float timer;

    internal void Initialize(EnemyHealth enemyHealth, Enemy enemyBody, TextMeshProUGUI label)
    {
        // Must be called before the first Update, which uses these fields and the offset.
        health = enemyHealth;
        enemy = enemyBody;
        text = label;
        text.fontSize = Settings.EnemyHealthFontSize.Value;
        text.color = Settings.ParseColor(Settings.EnemyHealthColor.Value, Color.grey);
        UpdateOffset();
        // Places the label over the monster right away, so it does not first appear at the
        // parent's position.
        EnemyHealthAccess.WorldPosition(this) = enemy.CenterTransform.position + offset;
    }

    internal void Refresh(int current, int max)
    {
        text.text = current + "/" + max;
        // Every hit restarts the display countdown.
        timer = Settings.EnemyHealthSeconds.Value;
    }

    /// <summary>
    /// Keeps whichever is shorter, so finishing never lengthens a label's remaining time.
    /// </summary>
    internal void Finish() => timer = Mathf.Min(timer, FinishSeconds);

    protected override void Update()
    {
        timer -= Time.deltaTime;
        // A destroyed monster, a missing center or an expired countdown all remove the label and
        // its map entry.
        if (!health || !enemy || !enemy.CenterTransform || timer <= 0f)
        {
            EnemyHealthDisplay.labels.Remove(health);
            Destroy(gameObject);
            return;
        }
        offsetTimer -= Time.deltaTime;
        if (offsetTimer <= 0f)
            UpdateOffset();
        Vector3 position = enemy.CenterTransform.position;
        EnemyHealthAccess.WorldPosition(this) = position + offset;
        Camera camera = Camera.main;
        if (camera)
        {
            float distance = Vector3.Distance(camera.transform.position, position);
            // E.g. at distance 12.5: (12.5 − 5) / 15 = 0.5, so half size and half opacity.
            float size = 1f - Mathf.Clamp01((distance - FullSizeDistance) / (HiddenDistance - FullSizeDistance));
            text.alpha = size;
            transform.localScale = new Vector3(size, size, size);
        }
        base.Update();
    }

    /// <summary>
    /// The offset is recomputed about once per second, as colliders can move. E.g. center at y 1
    /// and the highest solid collider top at 2.2 gives an offset of 1.5.
    /// </summary>
    private void UpdateOffset()
    {
        offsetTimer = OffsetRefreshSeconds;
        float top = enemy.CenterTransform.position.y;
        foreach (Collider collider in enemy.GetComponentsInChildren<Collider>())
        {
            if (!collider.isTrigger)
                top = Mathf.Max(top, collider.bounds.max.y);
        }
        offset = new Vector3(0f, top - enemy.CenterTransform.position.y + 0.3f, 0f);
    }
}
