// Stand-in for what the game's main-menu scene holds: the menu pages and buttons, the settings
// page, the escape menu, the card list, the event system, the FPS counter, the menu font and the
// string tables. It is not the game's scene.
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public static class MainMenuScene
{
    private const string Latin = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .,:-";

    /// <summary>Builds the scene with these cards; the main menu is left closed for the host to open.</summary>
    public static void Load(params CardInfo[] cards)
    {
        // Unity's SystemInfo.operatingSystemFamily and Input.compositionString are read-only. The
        // stubbed Unity lets the scene set them here.
        SystemInfo.operatingSystemFamily = OperatingSystemFamily.Windows;
        Input.compositionString = "";
        LocalizationSettings.StringDatabase = new LocalizedStringDatabase();
        AddTable("Menu", new[] { "MENU_PLAY", "MENU_SETTINGS", "MENU_QUIT", "MENU_BACK" },
            new[] { "Play", "Settings", "Quit", "Back" }, new[] { "Играть", "Настройки", "Выход", "Назад" });
        AddTable("Stats",
            new[] { "STAT_HP", "STAT_DMG", "STAT_BULLET_SPEED", "STAT_ATKSPD", "STAT_BULLET_BOUNCES", "STAT_RELOAD_SPEED",
                "STAT_RELOAD_TIME", "STAT_LIFE_STEAL", "STAT_AMMO", "STAT_BULLETS", "STAT_BLOCK_COOLDOWN" },
            new[] { "Health", "Damage", "Bullet speed", "Attack speed", "Bounces", "Reload speed", "Reload time", "Life steal",
                "Ammo", "Bullets", "Block cooldown" },
            new[] { "Здоровье", "Урон", "Скорость пули", "Скорость атаки", "Отскоки", "Скорость перезарядки",
                "Время перезарядки", "Похищение здоровья", "Патроны", "Пули", "Перезарядка блока" });
        // The cards' own text stands in both languages, as no translation of it is written here.
        var described = cards.Where(card => card != null && card.cardDescription.Length > 0).ToArray();
        var descriptions = described.Select(card => card.cardDescription).ToArray();
        AddTable("Cards", described.Select(card => card.name).ToArray(), descriptions, descriptions);
        foreach (var card in described)
            card.LocalizedCardDescription = new LocalizedString("Cards", card.name);
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");

        var font = new TMP_FontAsset { name = "Menu Font", characters = Latin };
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(ListMenu));
        var main = Page("Main", canvas.transform, 64f);
        new GameObject("MainMenuHandler", typeof(MainMenuHandler)).GetComponent<MainMenuHandler>().MainMenu = main;
        var settings = Page("Settings", canvas.transform, 72f);
        MenuButton(main, "MENU_PLAY", font);
        // In Unity, a UnityEvent takes persistent listeners only in the editor, through
        // UnityEventTools. Here the stubbed event takes one at runtime, by target and method name.
        MenuButton(main, "MENU_SETTINGS", font).onClick.AddPersistentListener(settings, nameof(ListMenuPage.Open));
        MenuButton(main, "MENU_QUIT", font);
        MenuButton(settings, "MENU_BACK", font).onClick.AddPersistentListener(ListMenu.instance, nameof(ListMenu.CloseTopPage));
        var options = new GameObject("Options", typeof(Optionshandler)).GetComponent<Optionshandler>();
        options.m_optionsRoot = settings.transform;
        new GameObject("EscapeMenu", typeof(EscapeMenuHandler));
        new GameObject("CardChoice", typeof(CardChoice)).GetComponent<CardChoice>().cards = cards;
        // BaseInputModule is abstract in Unity, so AddComponent refuses it there. The stubbed type
        // can be added as it stands.
        new GameObject("EventSystem", typeof(EventSystem), typeof(BaseInputModule), typeof(BaseInput));
        var fps = new GameObject("DebugFPS", typeof(RectTransform), typeof(DebugFPS));
        var fpsLabel = new GameObject("FPS", typeof(RectTransform), typeof(TextMeshProUGUI));
        fpsLabel.transform.SetParent(fps.transform, false);
        fps.GetComponent<DebugFPS>().m_frameRateText = fpsLabel.GetComponent<TextMeshProUGUI>();
    }

    private static void AddTable(string name, string[] keys, string[] english, string[] russian)
    {
        var shared = new SharedTableData();
        foreach (var (code, values) in new[] { ("en", english), ("ru", russian) })
        {
            var table = new StringTable(name, new LocaleIdentifier(code), shared);
            for (var i = 0; i < keys.Length; i++)
                table.AddEntry(keys[i], values[i]);
            LocalizationSettings.StringDatabase.AddTable(table);
        }
    }

    private static ListMenuPage Page(string name, Transform parent, float barHeight)
    {
        var page = new GameObject(name, typeof(RectTransform), typeof(ListMenuPage));
        page.SetActive(false);
        page.transform.SetParent(parent, false);
        page.GetComponent<ListMenuPage>().barHeight = barHeight;
        return page.GetComponent<ListMenuPage>();
    }

    private static Button MenuButton(ListMenuPage page, string key, TMP_FontAsset font)
    {
        var button = new GameObject(key, typeof(RectTransform), typeof(Image), typeof(Button), typeof(ListMenuButton));
        button.transform.SetParent(page.transform, false);
        button.GetComponent<Button>().targetGraphic = button.GetComponent<Image>();
        var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(UILocalizedString));
        label.transform.SetParent(button.transform, false);
        var text = label.GetComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontStyle = FontStyles.Bold;
        var localized = label.GetComponent<UILocalizedString>();
        localized.Text = text;
        localized.m_localizedString = new LocalizedString("Menu", key);
        return button.GetComponent<Button>();
    }
}
