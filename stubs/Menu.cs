// Stand-in for the game's menu classes (not served by any registry): pages opened by index, each
// made from its own template object, with buttons, sliders and a scroll box.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public enum MenuPageIndex { Main, Settings, SettingsGameplay, Lobby, Escape }

public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;
    private bool pageIsOnTopOfOtherPage;
    public MenuPage pageUnder;
    internal void OnTop(MenuPage under) { pageIsOnTopOfOtherPage = under; pageUnder = under; }
}

public class MenuScrollBox : MonoBehaviour
{
    public RectTransform scroller;
}

public class MenuButton : MonoBehaviour
{
    public string buttonTextString;
    private TextMeshProUGUI buttonText;
    private Vector2 originalButtonPosition, originalButtonSize;
    private void Awake()
    {
        buttonText = GetComponentInChildren<TextMeshProUGUI>(true);
        if (buttonText && string.IsNullOrEmpty(buttonTextString)) buttonTextString = buttonText.text;
    }
    private void Start() { if (buttonText) buttonText.text = buttonTextString; }
    public void ResizeToText() => originalButtonSize = new Vector2(buttonTextString.Length * 10f, originalButtonSize.y);

    // A click, as the pointer would make it.
    public void Press() => GetComponent<Button>().onClick.Invoke();
}

public class MenuSlider : MonoBehaviour
{
    public class CustomOption
    {
        public string customOptionText;
        public UnityEvent onOption;
        public int barFillPercent;
        public bool rightToLeft;
    }

    public bool wrapAround;
    public string elementName;
    public TextMeshProUGUI elementNameText;
    public List<CustomOption> customOptions = new();
    public UnityEvent onChange = new();
    private float settingsValue;
    private int currentValue;
    private bool started;

    public void CustomOptionAdd(string optionText, Sprite sprite, UnityEvent onOption) =>
        customOptions.Add(new CustomOption { customOptionText = optionText, onOption = onOption });

    private void Start()
    {
        currentValue = Mathf.RoundToInt(settingsValue * 100f);
        started = true;
    }

    public int CurrentValue => started ? currentValue : Mathf.RoundToInt(settingsValue * 100f);

    // One step to the next (or previous) option, as the arrows do.
    public void Step(int direction)
    {
        var count = customOptions.Count;
        var next = CurrentValue + direction;
        currentValue = wrapAround ? (next % count + count) % count : Mathf.Clamp(next, 0, count - 1);
        started = true;
        customOptions[currentValue].onOption?.Invoke();
        onChange.Invoke();
    }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    private Vector2 mouseHoldPosition;
    // The page templates, by index, and the pages open now, the newest last.
    public readonly Dictionary<MenuPageIndex, GameObject> pages = new();
    public readonly List<MenuPage> open = new();
    public MenuPage currentMenuPage => open.LastOrDefault();

    // Builds the page templates the game ships: Settings with its buttons, and the gameplay
    // settings page with a scroll box holding a header and a slider row.
    private void Awake()
    {
        instance = this;
        pages[MenuPageIndex.Settings] = Page("Menu Page Settings", page =>
        {
            Button(page, "GAMEPLAY", -40f);
            Button(page, "AUDIO", -90f);
        });
        pages[MenuPageIndex.SettingsGameplay] = Page("Menu Page Settings Gameplay", page =>
        {
            var box = Ui("Scroll Box", page, typeof(MenuScrollBox)).GetComponent<MenuScrollBox>();
            box.enabled = false;
            var mask = Ui("Mask", box.transform);
            ((RectTransform)mask.transform).sizeDelta = new Vector2(400f, 300f);
            box.scroller = (RectTransform)Ui("Scroller", mask.transform).transform;
            Label(Ui("Header", box.scroller), "GAMEPLAY", 40f);
            var slider = Ui("Slider - Tumble", box.scroller, typeof(MenuSlider)).GetComponent<MenuSlider>();
            slider.elementNameText = Label(slider.gameObject, "TUMBLE", 30f);
        });
    }

    private GameObject Page(string name, System.Action<Transform> fill)
    {
        var page = Ui(name, transform, typeof(CanvasGroup), typeof(MenuPage));
        page.SetActive(false);
        Button(page.transform, "BACK", -300f).transform.SetParent(Ui("Back", page.transform).transform, false);
        fill(page.transform);
        return page;
    }

    private static GameObject Ui(string name, Transform parent, params System.Type[] types)
    {
        var piece = new GameObject(name, typeof(RectTransform));
        piece.transform.SetParent(parent, false);
        foreach (var type in types) piece.AddComponent(type);
        return piece;
    }

    private static TextMeshProUGUI Label(GameObject owner, string text, float height)
    {
        ((RectTransform)owner.transform).sizeDelta = new Vector2(300f, height);
        var label = Ui("Text", owner.transform, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    private static GameObject Button(Transform parent, string text, float y)
    {
        var button = Ui("Menu Button - " + char.ToUpper(text[0]) + text.Substring(1).ToLower(), parent, typeof(Button), typeof(MenuButton));
        Label(button, text, 40f);
        ((RectTransform)button.transform).anchoredPosition = new Vector2(0f, y);
        return button;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public MenuPage PageOpen(MenuPageIndex menuPageIndex, bool addedPageOnTop = false)
    {
        var page = Instantiate(pages[menuPageIndex], transform).GetComponent<MenuPage>();
        page.gameObject.SetActive(true);
        page.menuPageIndex = menuPageIndex;
        if (addedPageOnTop) page.OnTop(currentMenuPage);
        open.Add(page);
        return page;
    }

    // Opens a page built elsewhere over the current one.
    public void PageAddOnTop(MenuPage page)
    {
        page.OnTop(currentMenuPage);
        open.Add(page);
    }

    public void PageCloseAll()
    {
        foreach (var page in open) if (page) Destroy(page.gameObject);
        open.Clear();
    }

    public void PageReactivatePageUnderThisPage(MenuPage page)
    {
        open.Remove(page);
        Destroy(page.gameObject);
        if (page.pageUnder) page.pageUnder.gameObject.SetActive(true);
    }
}
