/*
 * Builds a scrollable menu page from code. Awake wires Back, finds the scroll box and lets the
 * subclass's Fill add headers and rows. It then enables scrolling and records the page in Open.
 * AddHeader and AddRow clone templates into the scroller, and Place stacks each clone below the
 * last through the shared nextY cursor, so pieces appear in the order they are added. Back, from
 * the button or from the key polled in LateUpdate, goes through Close, which the closing flag
 * limits to one transition.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace HostEssentials;

/// <summary>
/// A generated menu page that lists rows under group headers. Content is laid out top-down inside the page's scroll
/// box. Back, from the button or the back key, returns to the page underneath or opens Settings.
/// </summary>
internal abstract class ListPage : MonoBehaviour
{
    /// <summary>
    /// Place and EndGroup combine these: rows in a group sit their height plus 10 apart, and a
    /// group's last row is followed by 10 + 15 = 25 before the next header.
    /// </summary>
    private const float TopPadding = 8f; // gap between the scroller's top edge and the first row
    private const float RowGap = 10f;    // between consecutive pieces
    private const float GroupGap = 15f;  // extra room at the end of each group

    internal static ListPage? Open { get; private set; } // the menu page currently on screen
    internal MenuScrollBox ScrollBox { get; private set; } = null!; // the scroll box the page scrolls

    private MenuPage page = null!;              // the one this script sits on
    private CanvasGroup canvasGroup = null!;    // interactable flips off mid-transition, gating the back key
    private RectTransform scroller = null!;     // where the rows are laid out
    private RectTransform listArea = null!;     // the scroller's parent — the pointer test's geometry
    private float nextY;                        // top-down cursor; -TopPadding while empty
    private bool closing;                       // one transition per close

    /// <summary>
    /// Called once from <c>Awake</c>: add a header with <see cref="AddHeader"/> where a group begins, its rows with
    /// <see cref="AddRow"/>, and end each group with <see cref="EndGroup"/>.
    /// </summary>
    protected abstract void Fill();

    private void Awake()
    {
        page = GetComponent<MenuPage>();
        canvasGroup = GetComponent<CanvasGroup>();

        Transform back = transform.Find("Back/Menu Button - Back");
        back!.GetComponent<Button>().onClick.AddListener(Close);

        ScrollBox = GetComponentInChildren<MenuScrollBox>(true);
        scroller = ScrollBox.scroller;
        listArea = (RectTransform)scroller.parent;
        // The cursor is reset before Fill so the first piece sits 8 units below the scroller's
        // top.
        nextY = -TopPadding;
        Fill();
        // Scrolling is switched on only after Fill has placed every piece.
        ScrollBox.enabled = true;

        Open = this;
    }

    private void OnDestroy()
    {
        // Cleared only when it still points here, so destroying an older page does not erase a
        // newer page's entry.
        if (Open == this) { Open = null; }
    }

    private void LateUpdate()
    {
        // The key is ignored once a close has begun, or while the canvas group is missing or not
        // interactable, so one press cannot start a second transition.
        if (closing || !canvasGroup || !canvasGroup.interactable)
            return;

        // Also skipped while a text input is active.
        if (SemiFunc.NoTextInputsActive() && SemiFunc.InputDown(InputKey.Back)) { Close(); }
    }

    /// <summary>
    /// Whether the pointer lies within the list box's height band.
    /// </summary>
    internal bool PointerInList()
    {
        Vector2 point = MenuAccess.MouseHoldPosition(MenuManager.instance);
        // A zero hold position is treated as unset, and the regular UI mouse position is used
        // instead.
        Vector2 mouse = point != Vector2.zero ? point : SemiFunc.UIMousePosToUIPos();
        float bottom = SemiFunc.UIGetRectTransformPositionOnScreen(listArea).y; // y is the list box's bottom edge
        // Only y is tested; the band runs up from the bottom edge by the scaled height, e.g.
        // bottom 100, height 400 and scale 0.5 give 100 to 300.
        return mouse.y >= bottom && mouse.y <= bottom + listArea.rect.height * listArea.lossyScale.y;
    }

    /// <summary>
    /// A divider: a header per group, cloned from the header template. <paramref name="title"/> is a <see cref="Text"/>
    /// slot resolved by <see cref="Texts.Get"/> and laid out right-to-left when its text is.
    /// </summary>
    protected void AddHeader(Text title)
    {
        GameObject instance = Object.Instantiate(MenuKit.HeaderTemplate, scroller, false);
        instance.name = "Header " + title;
        TextMeshProUGUI text = instance.GetComponentInChildren<TextMeshProUGUI>(true);
        text.text = Texts.Get(title);
        text.isRightToLeftText = Texts.IsRightToLeft(text.text);
        Place(instance.GetComponent<RectTransform>());
    }

    /// <summary>
    /// One choice row, cloned from the row template, with one custom option per entry of <paramref name="options"/>.
    /// <paramref name="changed"/> receives the chosen option index.
    /// </summary>
    protected void AddRow(string title, IReadOnlyList<(string label, int barFillPercent)> options, int selected,
        System.Action<int> changed, bool wrapAround = true)
    {
        GameObject instance = Object.Instantiate(MenuKit.RowTemplate, scroller, false);
        instance.name = "Row " + title;
        Place(instance.GetComponent<RectTransform>());

        MenuSlider slider = instance.GetComponent<MenuSlider>();
        slider.wrapAround = wrapAround;
        slider.elementName = title;
        if (slider.elementNameText)
        {
            slider.elementNameText.text = title;
            slider.elementNameText.isRightToLeftText = Texts.IsRightToLeft(title);
        }
        slider.customOptions.Clear();
        foreach ((string label, int barFillPercent) in options)
        {
            slider.CustomOptionAdd(label, null, new UnityEngine.Events.UnityEvent());
            MenuSlider.CustomOption option = slider.customOptions[^1];
            option.barFillPercent = barFillPercent;
            option.rightToLeft = Texts.IsRightToLeft(label);
        }
        // The chosen index is clamped into the option range and stored scaled by 0.01, so option 3
        // is written as 0.03.
        MenuAccess.SliderValue(slider) = Mathf.Clamp(selected, 0, options.Count - 1) * 0.01f;
        // The callback receives the slider's option index, read when onChange fires.
        slider.onChange.AddListener(() => changed(MenuAccess.SliderOption(slider)));
    }

    /// <summary>
    /// Back, from the key and from the button: when this page sits on top of another, that page returns; otherwise
    /// every page closes and Settings opens. Idempotent.
    /// </summary>
    private void Close()
    {
        if (closing) { return; }
        closing = true;
        MenuManager manager = MenuManager.instance;
        // A page opened over another only reactivates that page and does not open Settings.
        if (MenuAccess.OnTopOfOtherPage(page)) { manager.PageReactivatePageUnderThisPage(page); return; }
        manager.PageCloseAll();
        manager.PageOpen(MenuPageIndex.Settings, false);
    }

    protected void EndGroup()
    {
        nextY -= GroupGap;
    }

    /// <summary>
    /// Stacks a piece top-down by its own sizeDelta height.
    /// </summary>
    private void Place(RectTransform rect)
    {
        rect.anchorMin = new Vector2(0.5f, 1f);
        rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, nextY);
        // Example: a 40-high header placed at -8 moves the cursor to -58 for the next piece.
        nextY -= rect.sizeDelta.y + RowGap;
    }
}
