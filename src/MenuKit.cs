/*
 * Joins the loadout page to the game's menu. When the Settings page opens while the Loadout feature
 * is active, the postfix copies the page's last menu button below it as LOADOUT. Pressing it opens
 * the game's gameplay settings page over Settings, takes a header and a slider row from its scroll
 * box as the templates ListPage clones, clears the rows and lets a LoadoutPage fill the page.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace HostEssentials;

[HarmonyPatch(typeof(MenuManager), nameof(MenuManager.PageOpen))]
internal static class MenuKit
{
    private const float ButtonGap = 10f; // between the last settings button and LOADOUT

    internal static GameObject HeaderTemplate { get; private set; } = null!; // a group header of the game's menu
    internal static GameObject RowTemplate { get; private set; } = null!;    // a slider row of the game's menu

    private static void Postfix(MenuPageIndex menuPageIndex, MenuPage __result)
    {
        if (menuPageIndex != MenuPageIndex.Settings || !__result || !Features.Loadout.Active) { return; }

        MenuButton last = __result.GetComponentsInChildren<MenuButton>(true)
            .Last(candidate => candidate.transform.parent.name != "Back");
        MenuButton button = Object.Instantiate(last.gameObject, last.transform.parent, false).GetComponent<MenuButton>();
        button.name = "Menu Button - Loadout";
        RectTransform rect = (RectTransform)button.transform;
        rect.anchoredPosition -= new Vector2(0f, rect.sizeDelta.y + ButtonGap);
        MenuAccess.OriginalButtonPosition(button) = rect.anchoredPosition;
        LocalizedButton.Attach(button, Text.Loadout);
        button.GetComponent<Button>().onClick.AddListener(OpenLoadout);
    }

    private static void OpenLoadout()
    {
        MenuPage page = MenuManager.instance.PageOpen(MenuPageIndex.SettingsGameplay, true);
        Transform scroller = page.GetComponentInChildren<MenuScrollBox>(true).scroller;
        GameObject[] rows = Enumerable.Range(0, scroller.childCount).Select(index => scroller.GetChild(index).gameObject).ToArray();
        // Kept outside the page, so they outlive it and every later page clones the same pieces.
        HeaderTemplate = HeaderTemplate ? HeaderTemplate : Keep(rows.First(row => !row.GetComponent<MenuSlider>()));
        RowTemplate = RowTemplate ? RowTemplate : Keep(rows.First(row => row.GetComponent<MenuSlider>()));
        foreach (GameObject row in rows) { Object.Destroy(row); }
        page.gameObject.AddComponent<LoadoutPage>();
    }

    private static GameObject Keep(GameObject piece)
    {
        GameObject copy = Object.Instantiate(piece);
        Object.DontDestroyOnLoad(copy);
        return copy;
    }
}
