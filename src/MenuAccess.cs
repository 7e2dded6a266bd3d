/*
 * Holds by-reference accessors to private fields of the game's menu button, slider, page and
 * manager, resolved by field name once through Harmony's AccessTools, so they can be read and
 * written directly.
 */
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace HostEssentials;

/// <summary>
/// Cached field accessors for the game's private menu members.
/// </summary>
internal static class MenuAccess
{
    internal static readonly AccessTools.FieldRef<MenuButton, TextMeshProUGUI> ButtonText =
        AccessTools.FieldRefAccess<MenuButton, TextMeshProUGUI>("buttonText");

    internal static readonly AccessTools.FieldRef<MenuButton, Vector2> OriginalButtonPosition =
        AccessTools.FieldRefAccess<MenuButton, Vector2>("originalButtonPosition");

    internal static readonly AccessTools.FieldRef<MenuButton, Vector2> OriginalButtonSize =
        AccessTools.FieldRefAccess<MenuButton, Vector2>("originalButtonSize");

    /// <summary>
    /// ListPage.AddRow writes the option index here scaled by 0.01.
    /// </summary>
    internal static readonly AccessTools.FieldRef<MenuSlider, float> SliderValue =
        AccessTools.FieldRefAccess<MenuSlider, float>("settingsValue");

    /// <summary>
    /// Read in each row's onChange callback to report the chosen index.
    /// </summary>
    internal static readonly AccessTools.FieldRef<MenuSlider, int> SliderOption =
        AccessTools.FieldRefAccess<MenuSlider, int>("currentValue");

    internal static readonly AccessTools.FieldRef<MenuPage, bool> OnTopOfOtherPage =
        AccessTools.FieldRefAccess<MenuPage, bool>("pageIsOnTopOfOtherPage");

    /// <summary>
    /// PointerInList treats a zero value here as unset.
    /// </summary>
    internal static readonly AccessTools.FieldRef<MenuManager, Vector2> MouseHoldPosition =
        AccessTools.FieldRefAccess<MenuManager, Vector2>("mouseHoldPosition");
}
