/*
 * Tests for the catalog's filter, sort and type rules, and for its menu behaviour. Names runs
 * CardCatalogData.Filter under the ru culture, and Is asks whether one card passes a single type
 * filter. The rule tests build cards from stat keys and attached components. The UI tests go
 * through HostTest to check word deletion in the search field, Escape layering, the menu entry,
 * recovery after a failed build and the font fallback.
 */
using System.Globalization;

namespace RoundsCardsOverview.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests : HostTest
{
    /// <summary>
    /// Returns Unity object names rather than cardName, so cards with the same display name stay
    /// distinct; the fixed ru culture makes the comparisons of Cyrillic text repeatable.
    /// </summary>
    private static string[] Names(IEnumerable<CardInfo> cards, string search = "", Rarity? rarity = null,
        CardCatalogType type = CardCatalogType.All, CardCatalogSort sort = CardCatalogSort.Name) =>
        CardCatalogData.Filter(cards, search, rarity, type, sort, CultureInfo.GetCultureInfo("ru")).Select(card => card.name).ToArray();

    private static bool Is(CardInfo card, CardCatalogType type) => Names(new[] { card }, type: type).Length == 1;

    [Fact]
    public void Filter_SearchesNamesAndDescriptions_FiltersRarity_SortsWithTieBreaks()
    {
        // The null entry must be skipped. The two Двойник cards match on name and rarity, so their
        // object names b and a decide their order.
        var cards = new[] { Card("ёлка", Rarity.Rare), Card("Щит", description: "БЛОК"), null, Card("Альфа", Rarity.Uncommon),
            Card("Двойник", Rarity.Rare), Card("Двойник", Rarity.Rare) };
        cards[4].name = "b";
        cards[5].name = "a";
        MainMenuScene.Load(cards);

        // A whitespace-only search keeps every card. Under ru, ё sorts with е, so ёлка falls
        // between Двойник and Щит.
        Assert.Equal(new[] { "Альфа", "a", "b", "ёлка", "Щит" }, Names(cards, "   "));
        // The query is trimmed and matched without regard to case, and the match can come from the
        // description.
        Assert.Equal(new[] { "Щит" }, Names(cards, " блок "));
        Assert.Equal(new[] { "ёлка" }, Names(cards, "ЁЛ"));
        Assert.Equal(new[] { "Альфа" }, Names(cards, rarity: Rarity.Uncommon));
        // Rarity sort puts Rare before Uncommon before Common, with name order inside each rarity.
        Assert.Equal(new[] { "a", "b", "ёлка", "Альфа", "Щит" }, Names(cards, sort: CardCatalogSort.Rarity));
    }

    [Fact]
    public void AttackAndBlockRules_StatKeysComponentFieldsAndOutOfAmmoBlock()
    {
        Assert.True(Is(Card("a", statKeys: "STAT_AMMO"), CardCatalogType.Attack));
        // A reload stat marked negative, on a card with a Gun at its default reloadTime, still
        // counts as attack.
        var card = Card("b", statKeys: "STAT_RELOAD_TIME");
        card.cardStats[0].positive = false;
        var gun = card.gameObject.AddComponent<Gun>();
        Assert.True(Is(card, CardCatalogType.Attack));
        var added = new GameObject("added");
        // The added object blocks when out of ammo, which removes the attack type. It stays
        // removed at reloadTime 1.5 and comes back at 0.5.
        card.gameObject.AddComponent<CharacterStatModifiers>().AddObjectToPlayer = added;
        added.AddComponent<ReloadTigger>().outOfAmmoEvent.AddPersistentListener(added.AddComponent<PlayerDoBlock>(), "DoBlock");
        Assert.False(Is(card, CardCatalogType.Attack));
        gun.reloadTime = 1.5f;
        Assert.False(Is(card, CardCatalogType.Attack));
        gun.reloadTime = 0.5f;
        Assert.True(Is(card, CardCatalogType.Attack));

        Assert.False(Is(card, CardCatalogType.Block));
        // Any of the block stat key, AffectsBlock or a Block component with spawned objects makes
        // a card a block card.
        Assert.True(Is(Card("c", statKeys: "STAT_BLOCK_COOLDOWN"), CardCatalogType.Block));
        card.AffectsBlock = true;
        Assert.True(Is(card, CardCatalogType.Block));
        var block = Card("d").gameObject.AddComponent<Block>();
        block.objectsToSpawn.Add(added);
        Assert.True(Is(block.GetComponent<CardInfo>(), CardCatalogType.Block));
    }

    [Fact]
    public void PropertyRules_StatKeysByKeyOrId_GunFallbacks_LifeStealChain()
    {
        // Loads an empty scene so the Stats table exists for the id lookup.
        MainMenuScene.Load();
        var id = LocalizationSettings.StringDatabase.GetTable("Stats").SharedData.GetId("STAT_HP");
        var card = Card("a");
        // The stat refers to the entry by id instead of key and still resolves to STAT_HP, which
        // gives Health.
        card.cardStats = new[] { new CardInfoStat { LocalizedStat = new LocalizedString("Stats", id) } };
        Assert.True(Is(card, CardCatalogType.Health));
        // A table that does not exist gives a null key.
        Assert.Null(CardCatalogData.GetStatKey(new CardInfoStat { LocalizedStat = new LocalizedString("Missing", id) }));
        Assert.True(Is(Card("b", statKeys: "STAT_SLOW_FIELD"), CardCatalogType.Other));
        Assert.False(Is(card, CardCatalogType.Other));
        var gun = card.gameObject.AddComponent<Gun>();
        gun.reflects = 1;
        Assert.True(Is(card, CardCatalogType.Bounces));
        // A Gun at its default projectileSpeed does not count; a speed of 2 does.
        Assert.False(Is(card, CardCatalogType.ProjectileSpeed));
        gun.projectileSpeed = 2f;
        Assert.True(Is(card, CardCatalogType.ProjectileSpeed));

        var added = new GameObject("added");
        var stats = card.gameObject.AddComponent<CharacterStatModifiers>();
        stats.AddObjectToPlayer = added;
        // The chain is a self-targeted range trigger on the added object, with standing-still
        // regeneration and a damage component wired to it. Damage at its default target does not
        // count as life steal, and pointing it at Other does.
        var trigger = added.AddComponent<PlayerInRangeTrigger>();
        trigger.targetType = PlayerInRangeTrigger.TargetType.Self;
        added.AddComponent<RegenerateAfterStandStill>().heal = 1f;
        var damage = added.AddComponent<DealDamageToPlayer>();
        damage.damage = 5f;
        trigger.triggerEvent.AddPersistentListener(damage, "Go");
        Assert.False(Is(card, CardCatalogType.LifeSteal));
        damage.targetPlayer = DealDamageToPlayer.TargetPlayer.Other;
        Assert.True(Is(card, CardCatalogType.LifeSteal));
        // Without any added object, a nonzero lifeSteal field is enough on its own.
        stats.AddObjectToPlayer = null;
        stats.lifeSteal = 0.5f;
        Assert.True(Is(card, CardCatalogType.LifeSteal));
    }

    /// <summary>
    /// Traced cases: Backspace from the end of "foo bar  " removes the spaces and "bar". Caret 3 in
    /// "a+=b" removes "+=". Caret 6 is the end of "x 😀😀", where each emoji is two UTF-16 units, and
    /// both are removed whole. Delete from 0 removes "foo  ".
    /// </summary>
    [Theory]
    [InlineData("foo bar  ", 9, KeyCode.Backspace, "foo ")]
    [InlineData("a+=b", 3, KeyCode.Backspace, "ab")]
    [InlineData("x \U0001F600\U0001F600", 6, KeyCode.Backspace, "x ")]
    [InlineData("foo  bar", 0, KeyCode.Delete, "bar")]
    public void WordDelete_RemovesOneRunOfWordSpaceOrSymbol(string text, int caret, KeyCode key, string expected)
    {
        Start(Card("A"));
        Click("Cards");
        Type(text);
        // The caret is set after typing and is counted in UTF-16 units.
        Search.stringPosition = caret;
        Key(key);

        Assert.Equal(expected, Search.text);
    }

    [Fact]
    public void WordDelete_LeavesSelectionCompositionAndOtherSystemsToTheStockHandling()
    {
        Start(Card("A"));
        Click("Cards");
        Type("foo bar");
        // With a selection, Ctrl+Backspace removes only the selected "oo".
        Search.selectionStringAnchorPosition = 1;
        Search.selectionStringFocusPosition = 3;
        Key(KeyCode.Backspace);
        Assert.Equal("f bar", Search.text);

        // While an IME composition is active, only one character goes. On Linux it is also one
        // character, even though Key still sends the DEL character.
        Input.compositionString = "k";
        Search.stringPosition = 5;
        Key(KeyCode.Backspace);
        Assert.Equal("f ba", Search.text);

        Input.compositionString = "";
        SystemInfo.operatingSystemFamily = OperatingSystemFamily.Linux;
        Key(KeyCode.Backspace);
        Assert.Equal("f b", Search.text);
    }

    [Fact]
    public void Escape_ClosesOneLayerPerPress()
    {
        Start(Card("A"));
        Click("Cards");
        // Index 1 is the type dropdown. The first Escape only closes its list and leaves the
        // catalog open.
        Dropdowns[1].Show();
        Escape();
        Assert.False(Dropdowns[1].IsExpanded);
        Assert.True(Catalog.IsOpen);

        Type("x");
        // Toggling the escape menu directly, without the field's own Escape, still unfocuses the
        // field and clears the selection.
        EscapeMenu.ToggleEsc();
        Assert.False(Search.isFocused);
        Assert.Null(UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);

        Type("y");
        // The focused field takes the first press. The second press closes the catalog without
        // opening the escape menu.
        Escape();
        Assert.True(Catalog.IsOpen);
        Escape();
        Assert.False(Catalog.IsOpen);
        Assert.False(EscapeMenu.isOpen);
    }

    [Fact]
    public void Entry_NotAddedWithoutATemplate_AndAFailureIsTracedLeavingTheMenu()
    {
        // The plugin is added by hand so the localized labels can be removed before the menu first
        // opens. Without them no entry is added and nothing is traced.
        MainMenuScene.Load(Card("A"));
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent<Plugin.Plugin>();
        var main = MainMenuHandler.instance.MainMenu;
        var labels = main.GetComponentsInChildren<UILocalizedString>(true);
        foreach (var localized in labels)
            Object.DestroyImmediate(localized);
        main.Open();
        Assert.Equal(3, Labels(main).Length);
        Assert.DoesNotContain("card_catalog_error", Log.ToString());

        ListMenu.instance.CloseTopPage();
        // Reopening with a localized label present again makes adding the entry fail. The failure
        // is traced, and the menu keeps its three buttons.
        labels[0].Text.gameObject.AddComponent<UILocalizedString>();
        main.Open();
        Assert.Contains("card_catalog_error", Log.ToString());
        Assert.Equal(3, Labels(main).Length);
    }

    [Fact]
    public void Open_DoesNothingWithoutCards()
    {
        // With no cards the click builds nothing and the main menu stays open.
        Start();
        Click("Cards");

        Assert.Null(Catalog);
        Assert.True(MainMenuHandler.instance.MainMenu.IsOpen);
    }

    [Fact]
    public void Open_TracesABuildFailureAndBuildsAgainOnTheNextClick_WithAFallbackBack()
    {
        Start(Card("A"));
        // Removing Optionshandler and the label's font makes the build fail; no partly built view
        // or dropdown is left behind.
        Object.DestroyImmediate(Object.FindObjectsOfType<Optionshandler>(true).Single().gameObject);
        var label = Labelled("Cards");
        var font = label.font;
        label.font = null;
        Click("Cards");
        Assert.Contains("card_catalog_error", Log.ToString());
        Assert.Empty(Object.FindObjectsOfType<CardCatalogView>(true));
        Assert.Empty(Object.FindObjectsOfType<TMP_Dropdown>(true));

        label.font = font;
        Click("Cards");
        // After the font is restored, the next click builds the page with a 64 bar height and a
        // single Back button, whose text follows the selected locale.
        Assert.Equal(64f, Catalog.barHeight);
        Assert.Equal(new[] { "Back" }, Labels(Catalog));
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("ru-RU");
        Assert.Equal(new[] { "Назад" }, Labels(Catalog));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Font_GetsACyrillicFallbackWithoutChangingTheSharedFont(bool loadedCyrillic, bool sharedHasCyrillic)
    {
        // The basic Cyrillic letters plus Ё and ё.
        var cyrillic = new string(Enumerable.Range('А', 64).Select(code => (char)code).ToArray()) + "Ёё";
        var loaded = loadedCyrillic ? new TMP_FontAsset { characters = cyrillic } : null;
        Start(Card("A"));
        var shared = Labelled("Cards").font;
        if (sharedHasCyrillic)
            shared.characters += cyrillic;
        Click("Cards");

        var font = Catalog.GetComponentsInChildren<TMP_Text>().First().font;
        // The shared font's own fallback table is never touched. If the shared font already covers
        // Cyrillic, it is used as it is.
        Assert.Null(shared.fallbackFontAssetTable);
        if (sharedHasCyrillic)
        {
            Assert.Same(shared, font);
            return;
        }
        var fallback = Assert.Single(font.fallbackFontAssetTable);
        Assert.NotSame(shared, font);
        // A loaded Cyrillic font, when there is one, becomes the single fallback of the copied
        // font.
        Assert.Same(loaded ?? fallback, fallback);
        Assert.True(fallback.HasCharacters(cyrillic));
        // Destroying the loader destroys the copied font. A fallback survives only if it was the
        // loaded font.
        Object.Destroy(Loader);
        Assert.True(font == null);
        Assert.Equal(loadedCyrillic, fallback != null);
    }

    /// <summary>
    /// Exactly one text, active or not, must show this content.
    /// </summary>
    private static TMP_Text Labelled(string text) =>
        Object.FindObjectsOfType<TMP_Text>(true).Single(label => label.text == text);
}
