/*
 * Adds a Cards button to the main menu that opens a catalog page built from CardChoice's card
 * list. Install patches ListMenuPage.Show so the button is added whenever the main menu appears.
 * It also patches EscapeMenuHandler.ToggleEsc so Escape closes the catalog instead of opening the
 * escape menu. The static _instance lets those static patch methods reach the installed menu
 * object. The page is built once, on first open, and reused. Its buttons are cloned from existing
 * menu buttons so they share the game's look. Locale changes relabel the buttons in English or
 * Russian and refresh the view, and Dispose undoes the subscription and destroys what was created.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace RoundsCardsOverview.Plugin;

internal sealed class CardCatalogMenu : IDisposable
{
    /// <summary>
    /// Set by Install and cleared by Dispose only while it still refers to the same object, so the
    /// most recent install wins.
    /// </summary>
    private static CardCatalogMenu _instance;
    private Button _entry;
    /// <summary>
    /// Set only when the back button had to be cloned from the entry. That button carries fixed
    /// text which OnLocaleChanged must relabel.
    /// </summary>
    private Button _fallbackBack;
    private ListMenuPage _page;
    private CardCatalogView _view;

    internal void Install(Harmony harmony)
    {
        _instance = this;
        harmony.Patch(AccessTools.Method(typeof(ListMenuPage), "Show"), postfix: new HarmonyMethod(typeof(CardCatalogMenu), nameof(AfterPageShown)));
        harmony.Patch(AccessTools.Method(typeof(EscapeMenuHandler), "ToggleEsc"), prefix: new HarmonyMethod(typeof(CardCatalogMenu), nameof(BeforeToggleEscape)));
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
    }

    private static void AfterPageShown(ListMenuPage __instance)
    {
        if (MainMenuHandler.instance != null && __instance == MainMenuHandler.instance.MainMenu)
            _instance?.AddEntry(__instance);
    }

    /// <summary>
    /// Returning false skips the original toggle. The view first gets a chance to close its own
    /// open controls, and only if it declines is the top page closed. When the catalog is not open,
    /// the original toggle runs normally.
    /// </summary>
    private static bool BeforeToggleEscape()
    {
        if (_instance?._page == null || !_instance._page.IsOpen)
            return true;
        if (_instance._view?.TryCloseControls() != true)
            ListMenu.instance.CloseTopPage();
        return false;
    }

    private void AddEntry(ListMenuPage main)
    {
        // Skips the work if the button already exists under this main menu. If the menu object is
        // replaced, the old button is no longer its child, so a new one is made.
        if (_entry != null && _entry.transform.IsChildOf(main.transform))
            return;
        try
        {
            var template = Array.Find(main.GetComponentsInChildren<Button>(true), button =>
                button.GetComponent<ListMenuButton>() != null && button.GetComponentInChildren<UILocalizedString>(true) != null);
            if (template == null)
                return;
            _entry = CloneButton(template, template.transform.parent, "RoundsCardsOverview.MenuButton", CardsLabel(LocalizationSettings.SelectedLocale), () => Open(main));
            // The clone is added as the last child, and this moves it one place up. With five
            // existing buttons it lands at index 4, just before the former last button.
            _entry.transform.SetSiblingIndex(Math.Max(0, _entry.transform.GetSiblingIndex() - 1));
        }
        catch (Exception exception)
        {
            // Errors are logged rather than thrown so that showing the main menu still completes.
            Plugin.Instance?.WriteTrace("card_catalog_error", exception.ToString());
        }
    }

    /// <summary>
    /// Returns silently when CardChoice has no cards yet. Any failure tears the page down so the
    /// next click rebuilds it from scratch.
    /// </summary>
    private void Open(ListMenuPage main)
    {
        try
        {
            if (_page == null)
            {
                var cardChoice = CardChoice.instance;
                if (cardChoice == null || cardChoice.cards == null || cardChoice.cards.Length == 0 || _entry == null)
                    return;
                CreatePage(main, cardChoice);
            }
            if (!_page.IsOpen)
                _page.Open();
        }
        catch (Exception exception)
        {
            DestroyPage();
            Plugin.Instance?.WriteTrace("card_catalog_error", exception.ToString());
        }
    }

    private void CreatePage(ListMenuPage main, CardChoice cardChoice)
    {
        // Building under an inactive object delays Awake and OnEnable of the added components
        // until they are fully configured.
        var staging = new GameObject("RoundsCardsOverview.Catalog", typeof(RectTransform));
        staging.SetActive(false);
        var content = (RectTransform)staging.transform;
        content.SetParent(main.transform.parent, false);
        CardCatalogView.Fill(content);
        try
        {
            var locale = LocalizationSettings.SelectedLocale;
            var settings = FindSettingsPage();
            var settingsBack = settings == null ? null : FindSettingsBack(settings);
            var page = staging.AddComponent<ListMenuPage>();
            page.barHeight = settings != null ? settings.barHeight : main.barHeight;
            var root = CardCatalogView.NewRect("Catalog", content);
            CardCatalogView.Fill(root);
            var view = root.gameObject.AddComponent<CardCatalogView>();
            view.Build(cardChoice, _entry.GetComponentInChildren<TMPro.TextMeshProUGUI>(true));
            view.RefreshLocale(IsRussian(locale));
            // A settings back button keeps its own localized label, so no label is passed. A
            // button cloned from the entry gets fixed Back text instead.
            var back = CloneButton(settingsBack ?? _entry, root, "Back", settingsBack == null ? BackLabel(locale) : null,
                () => ListMenu.instance.CloseTopPage());
            var backVisuals = back.GetComponent<ListMenuButton>();
            backVisuals.hideBar = false;
            view.SetBackButton((RectTransform)back.transform, backVisuals.setBarHeight > 0f ? backVisuals.setBarHeight : page.barHeight);
            // Sets the page's private firstSelected field to the back button.
            AccessTools.Field(typeof(ListMenuPage), "firstSelected").SetValue(page, backVisuals);
            // Activating and then hiding leaves the page initialised but closed. The fields are
            // assigned only after this point, so a failure leaves none of them set.
            staging.SetActive(true);
            page.Hide();
            _fallbackBack = settingsBack == null ? back : null;
            _view = view;
            _page = page;
        }
        catch
        {
            UnityEngine.Object.Destroy(staging);
            throw;
        }
    }

    /// <summary>
    /// Uses the page that holds the private options root. If that field is missing or null, it uses
    /// the page above the options handler.
    /// </summary>
    private static ListMenuPage FindSettingsPage()
    {
        var options = Optionshandler.instance;
        if (options == null)
            return null;
        var root = AccessTools.Field(typeof(Optionshandler), "m_optionsRoot")?.GetValue(options) as Transform;
        return root != null ? root.GetComponentInParent<ListMenuPage>(true) : options.GetComponentInParent<ListMenuPage>(true);
    }

    /// <summary>
    /// Recognised as the first menu button with a localized label whose inspector-set click
    /// listener calls CloseTopPage.
    /// </summary>
    private static Button FindSettingsBack(ListMenuPage settings) =>
        settings.GetComponentsInChildren<Button>(true)
            .FirstOrDefault(button => button.GetComponent<ListMenuButton>() != null
                && button.GetComponentInChildren<UILocalizedString>(true) != null
                && Enumerable.Range(0, button.onClick.GetPersistentEventCount())
                    .Any(index => button.onClick.GetPersistentMethodName(index) == nameof(ListMenu.CloseTopPage)));

    /// <summary>
    /// The clone is built under an inactive object so nothing on it runs before cleanup. It drops
    /// event triggers and other game behaviours except ListMenuButton and UILocalizedString,
    /// replaces click events so no original listener remains, and clears the string-updated event.
    /// The staging object is destroyed in every case, taking a half-built clone with it on failure.
    /// </summary>
    private static Button CloneButton(Button template, Transform parent, string name, string label, UnityAction onClick)
    {
        var staging = new GameObject("CardCatalogButtonStaging");
        staging.SetActive(false);
        try
        {
            var clone = UnityEngine.Object.Instantiate(template.gameObject, staging.transform, false);
            clone.name = name;
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null && behaviour is not ListMenuButton and not UILocalizedString
                    && (behaviour is EventTrigger || behaviour.GetType().Assembly == typeof(ListMenuPage).Assembly))
                    UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (var button in clone.GetComponentsInChildren<Button>(true))
            {
                button.onClick = new Button.ButtonClickedEvent();
                button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            }
            var result = clone.GetComponent<Button>();
            result.onClick.AddListener(onClick);
            var localized = clone.GetComponentInChildren<UILocalizedString>(true);
            AccessTools.Field(typeof(UILocalizedString), "m_onStringUpdated").SetValue(localized, new UnityEvent());
            localized.Text.fontStyle &= ~TMPro.FontStyles.Bold;
            if (label != null)
                SetLabel(result, label);
            clone.transform.SetParent(parent, false);
            clone.SetActive(true);
            return result;
        }
        finally
        {
            UnityEngine.Object.Destroy(staging);
        }
    }

    private void OnLocaleChanged(Locale locale)
    {
        if (_entry != null)
            SetLabel(_entry, CardsLabel(locale));
        if (_fallbackBack != null)
            SetLabel(_fallbackBack, BackLabel(locale));
        _view?.RefreshLocale(IsRussian(locale));
    }

    private static string CardsLabel(Locale locale) => IsRussian(locale) ? "Карты" : "Cards";
    private static string BackLabel(Locale locale) => IsRussian(locale) ? "Назад" : "Back";
    /// <summary>
    /// A null locale counts as English. "ru-RU" counts as Russian.
    /// </summary>
    private static bool IsRussian(Locale locale) => locale != null && locale.Identifier.Code.StartsWith("ru", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both the localized component's text and its reference are reset so later localization
    /// updates keep the new label.
    /// </summary>
    private static void SetLabel(Button button, string label)
    {
        var localized = button.GetComponentInChildren<UILocalizedString>(true);
        localized.Text.text = label;
        localized.ResetReference(label);
        button.GetComponentInChildren<TMPro.TextMeshProUGUI>(true).text = label;
    }

    /// <summary>
    /// The entry button is left in place, so the page can be rebuilt on the next Open.
    /// </summary>
    private void DestroyPage()
    {
        if (_page != null)
        {
            if (_page.IsOpen && ListMenu.instance != null)
                ListMenu.instance.CloseTopPage();
            UnityEngine.Object.Destroy(_page.gameObject);
        }
        _page = null;
        _fallbackBack = null;
        _view = null;
    }

    public void Dispose()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
        DestroyPage();
        if (_entry != null)
            UnityEngine.Object.Destroy(_entry.gameObject);
        if (_instance == this)
            _instance = null;
    }
}
