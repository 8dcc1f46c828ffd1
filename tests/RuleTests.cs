using System.Globalization;
using RoundsCardsOverview.Plugin;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;
using Object = UnityEngine.Object;
using Rarity = CardInfo.Rarity;

namespace RoundsCardsOverview.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests : HostTest
{
    private static string[] Names(IEnumerable<CardInfo> cards, string search = "", Rarity? rarity = null,
        CardCatalogType type = CardCatalogType.All, CardCatalogSort sort = CardCatalogSort.Name) =>
        CardCatalogData.Filter(cards, search, rarity, type, sort, CultureInfo.GetCultureInfo("ru")).Select(card => card.CardName).ToArray();

    private static bool Is(CardInfo card, CardCatalogType type) => Names(new[] { card }, type: type).Length == 1;

    [Fact]
    public void Filter_SearchesNamesAndDescriptions_FiltersRarity_SortsWithTieBreaks()
    {
        var cards = new[] { Card("ёлка", Rarity.Rare), Card("Щит", description: "БЛОК"), null, Card("Альфа", Rarity.Uncommon) };
        var twins = new[] { Card("Twin", Rarity.Rare), Card("Twin", Rarity.Rare), Card("alpha", Rarity.Rare) };
        twins[0].name = "b";
        twins[1].name = "a";
        MainMenuScene.Load(cards);

        Assert.Equal(new[] { "Альфа", "ёлка", "Щит" }, Names(cards, "   "));
        Assert.Equal(new[] { "Щит" }, Names(cards, " блок "));
        Assert.Equal(new[] { "ёлка" }, Names(cards, "ЁЛ"));
        Assert.Equal(new[] { "Альфа" }, Names(cards, rarity: Rarity.Uncommon));
        Assert.Equal(new[] { "ёлка", "Альфа", "Щит" }, Names(cards, sort: CardCatalogSort.Rarity));
        Assert.Equal(new[] { "a", "b" }, CardCatalogData.Filter(twins.Skip(0).Take(2), "", null, CardCatalogType.All, CardCatalogSort.Rarity)
            .Select(card => card.name));
        Assert.Equal("alpha", Names(twins, sort: CardCatalogSort.Rarity)[0]);
    }

    [Fact]
    public void AttackRule_StatKeysGunFieldsAndOutOfAmmoBlock()
    {
        MainMenuScene.Load();
        Assert.True(Is(Card("a", statKeys: "STAT_ATKSPD"), CardCatalogType.Attack));
        Assert.True(Is(Card("b", statKeys: "STAT_AMMO"), CardCatalogType.Attack));
        var neutral = Card("c");
        neutral.gameObject.AddComponent<Gun>();
        Assert.False(Is(neutral, CardCatalogType.Attack));
        neutral.GetComponent<Gun>().unblockable = true;
        Assert.True(Is(neutral, CardCatalogType.Attack));

        var blocker = Card("d", statKeys: "STAT_RELOAD_TIME");
        blocker.cardStats[0].positive = false;
        var gun = blocker.gameObject.AddComponent<Gun>();
        gun.reloadTime = 1.5f;
        var added = new GameObject("added");
        blocker.gameObject.AddComponent<CharacterStatModifiers>().AddObjectToPlayer = added;
        var reload = added.AddComponent<ReloadTigger>();
        Assert.True(Is(blocker, CardCatalogType.Attack));
        reload.outOfAmmoEvent.AddPersistentListener(added.AddComponent<PlayerDoBlock>(), "DoBlock");
        Assert.False(Is(blocker, CardCatalogType.Attack));
        gun.reloadTime = 0.5f;
        Assert.True(Is(blocker, CardCatalogType.Attack));
    }

    [Fact]
    public void BlockRule_FlagStatKeyAndBlockFields()
    {
        MainMenuScene.Load();
        var flagged = Card("a");
        flagged.AffectsBlock = true;
        Assert.True(Is(flagged, CardCatalogType.Block));
        Assert.True(Is(Card("b", statKeys: "STAT_BLOCK_COOLDOWN"), CardCatalogType.Block));
        var fielded = Card("c");
        var block = new GameObject("block").AddComponent<Block>();
        block.transform.SetParent(fielded.transform, false);
        Assert.False(Is(fielded, CardCatalogType.Block));
        block.objectsToSpawn.Add(new GameObject("spawn"));
        Assert.True(Is(fielded, CardCatalogType.Block));
    }

    [Fact]
    public void PropertyRules_StatKeysByKeyOrIdAndGunFallbacks()
    {
        MainMenuScene.Load();
        var id = LocalizationSettings.StringDatabase.GetTable("Stats").SharedData.GetId("STAT_HP");
        var byId = Card("a");
        byId.cardStats = new[] { new CardInfoStat { LocalizedStat = new LocalizedString("Stats", id) } };
        Assert.Equal("STAT_HP", CardCatalogData.GetStatKey(byId.cardStats[0]));
        Assert.True(Is(byId, CardCatalogType.Health));
        Assert.Null(CardCatalogData.GetStatKey(new CardInfoStat { LocalizedStat = new LocalizedString("Missing", id) }));

        Assert.True(Is(Card("b", statKeys: "STAT_RELOAD_SPEED"), CardCatalogType.ReloadTime));
        Assert.True(Is(Card("c", statKeys: "STAT_SLOW_FIELD"), CardCatalogType.Other));
        Assert.False(Is(Card("d", statKeys: "STAT_HP"), CardCatalogType.Other));
        var gun = Card("e").gameObject.AddComponent<Gun>();
        gun.reflects = 1;
        Assert.True(Is(gun.GetComponent<CardInfo>(), CardCatalogType.Bounces));
        Assert.False(Is(gun.GetComponent<CardInfo>(), CardCatalogType.ProjectileSpeed));
        gun.projectileSpeed = 2f;
        Assert.True(Is(gun.GetComponent<CardInfo>(), CardCatalogType.ProjectileSpeed));
    }

    [Fact]
    public void LifeStealRule_ModifierOrStandStillDamageChain()
    {
        MainMenuScene.Load();
        var direct = Card("a");
        direct.gameObject.AddComponent<CharacterStatModifiers>().lifeSteal = 0.5f;
        Assert.True(Is(direct, CardCatalogType.LifeSteal));

        var chained = Card("b");
        var added = new GameObject("added");
        chained.gameObject.AddComponent<CharacterStatModifiers>().AddObjectToPlayer = added;
        var trigger = added.AddComponent<PlayerInRangeTrigger>();
        trigger.targetType = PlayerInRangeTrigger.TargetType.Self;
        added.AddComponent<RegenerateAfterStandStill>().heal = 1f;
        var damage = added.AddComponent<DealDamageToPlayer>();
        damage.damage = 5f;
        trigger.triggerEvent.AddPersistentListener(damage, "Go");
        Assert.False(Is(chained, CardCatalogType.LifeSteal));
        damage.targetPlayer = DealDamageToPlayer.TargetPlayer.Other;
        Assert.True(Is(chained, CardCatalogType.LifeSteal));
    }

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
        Search.selectionStringAnchorPosition = 1;
        Search.selectionStringFocusPosition = 3;
        Key(KeyCode.Backspace);
        Assert.Equal("f bar", Search.text);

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
        Dropdowns[1].Show();
        Escape();
        Assert.False(Dropdowns[1].IsExpanded);
        Assert.True(Catalog.IsOpen);

        Type("x");
        EscapeMenu.ToggleEsc();
        Assert.False(Search.isFocused);
        Assert.Null(UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject);

        Type("y");
        Escape();
        Assert.True(Catalog.IsOpen);
        Escape();
        Assert.False(Catalog.IsOpen);
        Assert.False(EscapeMenu.isOpen);
    }

    [Fact]
    public void Entry_NotAddedWithoutATemplate_AndAFailureIsTracedLeavingTheMenu()
    {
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
        labels[0].Text.gameObject.AddComponent<UILocalizedString>();
        main.Open();
        Assert.Contains("card_catalog_error", Log.ToString());
        Assert.Equal(3, Labels(main).Length);
    }

    [Fact]
    public void Open_DoesNothingWithoutCards()
    {
        Start();
        Click("Cards");

        Assert.Null(Catalog);
        Assert.True(MainMenuHandler.instance.MainMenu.IsOpen);
    }

    [Fact]
    public void Open_TracesABuildFailureAndBuildsAgainOnTheNextClick_WithAFallbackBack()
    {
        Start(Card("A"));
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
        Assert.True(Catalog.IsOpen);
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
        var cyrillic = new string(Enumerable.Range('А', 64).Select(code => (char)code).ToArray()) + "Ёё";
        var loaded = loadedCyrillic ? new TMP_FontAsset { characters = cyrillic } : null;
        Start(Card("A"));
        var shared = Labelled("Cards").font;
        if (sharedHasCyrillic)
            shared.characters += cyrillic;
        Click("Cards");

        var font = Catalog.GetComponentsInChildren<TMP_Text>().First().font;
        Assert.Null(shared.fallbackFontAssetTable);
        if (sharedHasCyrillic)
        {
            Assert.Same(shared, font);
            return;
        }
        var fallback = Assert.Single(font.fallbackFontAssetTable);
        Assert.NotSame(shared, font);
        Assert.Same(loaded ?? fallback, fallback);
        Assert.True(fallback.HasCharacters(cyrillic));
        Object.Destroy(Loader);
        Assert.True(font == null);
        Assert.Equal(loadedCyrillic, fallback != null);
    }

    private static TMP_Text Labelled(string text) =>
        Object.FindObjectsOfType<TMP_Text>(true).Single(label => label.text == text);
}
