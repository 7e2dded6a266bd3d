/*
 * Keeps a menu button's label in the mod's texts: Attach writes the label at once, Start
 * subscribes Apply to language changes, and OnDestroy undoes that subscription.
 */
using UnityEngine;

namespace HostEssentials;

/// <summary>
/// A menu button whose label follows the game's language: it is set again
/// from the mod's texts whenever the language changes.
/// </summary>
internal sealed class LocalizedButton : MonoBehaviour
{
    private MenuButton button;
    private Text key;
    private bool subscribed;

    /// <summary>
    /// Sets the button's label from the mod's texts and keeps it following
    /// the language.
    /// </summary>
    internal static void Attach(MenuButton button, Text key)
    {
        var link = button.gameObject.AddComponent<LocalizedButton>();
        link.button = button;
        link.key = key;
        button.buttonTextString = Texts.Get(key);
    }

    private void Start()
    {
        var manager = LocalizationManager.instance;
        // Without a localization manager at Start, the button keeps its first label and never
        // subscribes.
        if (manager)
        {
            manager.AddLocalizationChangedCallback(Apply);
            subscribed = true;
        }
        // The right-to-left flag is taken from the text the label shows at Start.
        var text = MenuAccess.ButtonText(button);
        if (text)
            text.isRightToLeftText = Texts.IsRightToLeft(text.text);
    }

    private void OnDestroy()
    {
        if (subscribed && LocalizationManager.instance)
            LocalizationManager.instance.RemoveLocalizationChangedCallback(Apply);
    }

    private void Apply()
    {
        // Apply sets both the button's stored string and the visible text, then resizes the button
        // to fit the new label.
        var text = button ? MenuAccess.ButtonText(button) : null;
        if (!text)
            return;
        var label = Texts.Get(key);
        button.buttonTextString = label;
        text.text = label;
        text.isRightToLeftText = Texts.IsRightToLeft(label);
        button.ResizeToText();
    }
}
