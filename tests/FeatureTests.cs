/*
 * Runs the plugin through each of its features as the host would. Every test calls Start with
 * cards made by Card, then drives the menus with Click, Type, Key, Escape and the Dropdowns
 * values. It then checks what Labels and Shown return, or the state of the game objects. The stub
 * scene supplies a main page with Play, Settings and Quit, a Settings page with Back, and the
 * escape menu, so every expected list below is built from those items plus the plugin's own.
 */
using HarmonyLib;

namespace RoundsCardsOverview.Tests;

/// <summary>One test per feature of the plugin, each through the plugin as the host starts it.</summary>
public class FeatureTests : HostTest
{
    [Fact]
    public void Load_PatchesTheGameAndTraces()
    {
        Start(Card("A"));

        Assert.Same(Loader.GetComponent<Plugin.Plugin>(), Plugin.Plugin.Instance);
        // GetAllPatchedMethods covers every Harmony instance in the process, and only method names
        // are compared, so each check passes for any patched method with that name.
        var patched = Harmony.GetAllPatchedMethods().Select(method => method.Name).ToArray();
        Assert.Contains("Show", patched);
        Assert.Contains("ToggleEsc", patched);
        Assert.Contains("KeyPressed", patched);
        Plugin.Plugin.Instance.WriteTrace("step", "detail");
        Assert.Contains("step: detail", Log.ToString());
    }

    [Fact]
    public void MenuEntry_StandsBeforeTheLastItemOnceAndOnlyOnTheMainMenu()
    {
        Start(Card("A"));
        // Going to Settings and back shows the main page a second time, so the assertion below
        // also proves the entry is not inserted again on each later Show.
        Click("Settings");
        Click("Back");

        // The entry goes before the last item, so Play, Settings, Quit becomes Play, Settings,
        // Cards, Quit.
        Assert.Equal(new[] { "Play", "Settings", "Cards", "Quit" }, Labels(MainMenuHandler.instance.MainMenu));
        Assert.Equal(new[] { "Back" }, Labels(Object.FindObjectsOfType<ListMenuPage>(true).Single(page => page.name == "Settings")));
    }

    [Fact]
    public void Open_ListsEveryCardByNameWithABackButton()
    {
        Start(Card("Zed"), Card("apple"), Card("Mid"));
        Click("Cards");

        Assert.True(Catalog.IsOpen);
        // 72 is the bar height the scene gives the Settings page, not the main page's 64.
        Assert.Equal(72f, Catalog.barHeight);
        // Names are ordered ignoring case; an ordinal sort would give Mid, Zed, apple instead.
        Assert.Equal(new[] { "apple", "Mid", "Zed" }, Shown());
        Assert.Equal(new[] { "Back" }, Labels(Catalog));
    }

    [Fact]
    public void Search_MatchesNameOrDescription()
    {
        Start(Card("Buckshot"), Card("Huge", description: "More health"), Card("Leech", description: "Heal from damage"));
        Click("Cards");
        // HEAL matches ignoring case and in descriptions too. Huge matches only through More
        // health, Leech matches through Heal from damage, and Buckshot has neither.
        Type("HEAL");

        Assert.Equal(new[] { "Huge", "Leech" }, Shown());
    }

    [Fact]
    public void RarityFilter_ShowsOnlyThatRarity()
    {
        Start(Card("A"), Card("B", Rarity.Uncommon), Card("C", Rarity.Rare));
        Click("Cards");
        // Value 2 keeps just the Uncommon card B, dropping the Common A and the Rare C.
        Dropdowns[0].value = 2;

        Assert.Equal(new[] { "B" }, Shown());
    }

    [Fact]
    public void TypeFilter_ShowsOnlyCardsOfThatType()
    {
        Start(Card("A", statKeys: "STAT_HP"), Card("B", statKeys: "STAT_DMG"));
        Click("Cards");
        // Value 4 keeps B, whose only stat key is STAT_DMG, and drops A, whose only stat key is
        // STAT_HP.
        Dropdowns[1].value = 4;

        Assert.Equal(new[] { "B" }, Shown());
    }

    [Fact]
    public void Sort_ByRarityRareFirst_AndNoMatchIsSaid()
    {
        Start(Card("A"), Card("B", Rarity.Rare), Card("C", Rarity.Uncommon));
        Click("Cards");
        // Value 1 orders by rarity from Rare down: B is Rare, C is Uncommon and A is Common.
        Dropdowns[2].value = 1;
        Assert.Equal(new[] { "B", "C", "A" }, Shown());

        // No name or description contains zzz, so the list holds only the no-match line.
        Type("zzz");
        Assert.Equal(new[] { "No cards match" }, Shown());
    }

    [Fact]
    public void Close_ByBackOrEscape_LeavesTheGameEscapeAloneUntilClosed()
    {
        Start(Card("A"));
        Click("Cards");
        Click("Back");
        Assert.False(Catalog.IsOpen);
        // Back closes the page, and ListMenu shows the main page beneath it again.
        Assert.True(MainMenuHandler.instance.MainMenu.gameObject.activeSelf);

        Click("Cards");
        // The first Escape only closes the catalog and leaves the game's escape menu shut. Only
        // the second press, with the page already closed, reaches EscapeMenuHandler and opens it.
        Escape();
        Assert.False(Catalog.IsOpen);
        Assert.False(EscapeMenu.isOpen);
        Escape();
        Assert.True(EscapeMenu.isOpen);
    }

    [Fact]
    public void Language_RelabelsEverythingAndKeepsTheChoices()
    {
        Start(Card("A"));
        Click("Cards");
        // Value 10 is chosen before the locale switch so the checks below can prove it is kept:
        // the type caption then reads Другие свойства, and the list still has 11 options.
        Dropdowns[1].value = 10;
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("ru");

        // Passing true takes inactive objects too, and empty texts are dropped; the first eight
        // are the filter labels and captions in order.
        var texts = Catalog.GetComponentsInChildren<TMP_Text>(true).Select(text => text.text).Where(text => text.Length > 0).ToArray();
        Assert.Equal(new[] { "Поиск", "Имя или описание", "Редкость", "Любая", "Тип", "Другие свойства", "Сортировка", "По имени" },
            texts.Take(8));
        Assert.Equal(11, Dropdowns[1].options.Count);
        // Because inactive objects are included, this checks the no-match label's text whether or
        // not the label is showing.
        Assert.Contains("Нет подходящих карт", texts);
        Assert.Equal(new[] { "Назад" }, Labels(Catalog));
        Assert.Contains("Карты", Labels(MainMenuHandler.instance.MainMenu));
    }

    [Fact]
    public void WordDelete_OnePressRemovesOneWord()
    {
        Start(Card("A"));
        Click("Cards");
        Type("foo bar");
        // One Backspace after foo bar removes only bar and keeps the space, leaving the text foo
        // followed by a space and the caret at 4, the length of that text.
        Key(KeyCode.Backspace);

        Assert.Equal("foo ", Search.text);
        Assert.Equal(4, Search.stringPosition);
        // The second press takes the remaining word with its trailing space, leaving the field
        // empty.
        Key(KeyCode.Backspace);
        Assert.Equal("", Search.text);
    }

    [Fact]
    public void FpsLabel_StopsCatchingClicksWhileThePageShows()
    {
        Start(Card("A"));
        var label = Object.FindObjectsOfType<DebugFPS>(true).Single().GetComponentInChildren<TMP_Text>();
        Click("Cards");
        Assert.False(label.raycastTarget);

        // The FPS label is a raycast target again once the page closes.
        Click("Back");
        Assert.True(label.raycastTarget);
    }

    [Fact]
    public void Unload_RemovesTheEntryAndThePageAndStopsThePatches()
    {
        Start(Card("A"));
        Click("Cards");
        // Destroying the loader must undo everything. The page is gone, the plugin's Harmony id
        // has no patches left, and the main menu is back to its three items.
        Object.Destroy(Loader);

        Assert.Null(Catalog);
        Assert.False(Harmony.HasAnyPatches("roundscardsoverview.plugin"));
        Assert.Equal(new[] { "Play", "Settings", "Quit" }, Labels(MainMenuHandler.instance.MainMenu));
        // With the patches gone, a direct call flips isOpen from false to true.
        EscapeMenu.ToggleEsc();
        Assert.True(EscapeMenu.isOpen);
    }
}
