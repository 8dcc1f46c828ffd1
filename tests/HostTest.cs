/*
 * Base class for UI tests that load the main menu scene with chosen cards, add the plugin the way
 * the host does, and then act through the UI by clicking buttons, typing and pressing keys. The
 * constructor sends console output to Log so that tests can check for traced errors, and Dispose
 * destroys every object and restores the console. Tests share the console, scene objects,
 * EventSystem.current and Time.frameCount, which is why test parallelization is turned off.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoundsCardsOverview.Tests;

/// <summary>
/// Loads the scene stand-in and adds the plugin as the host does; drives it as a person would.
/// Everything is destroyed after each test.
/// </summary>
public abstract class HostTest : IDisposable
{
    /// <summary>
    /// Holds everything written to the console while a test runs; tests search it for the plugin's
    /// traced error key.
    /// </summary>
    protected readonly StringWriter Log = new();
    /// <summary>
    /// Field initializers run before the constructor body, so this keeps the real console for
    /// Dispose to put back.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    protected GameObject Loader;

    protected HostTest() => Console.SetOut(Log);

    public void Dispose()
    {
        // FindObjectsOfTypeAll also returns inactive objects, so closed pages and templates do not
        // carry over into the next test.
        foreach (var obj in Resources.FindObjectsOfTypeAll<Object>())
            Object.DestroyImmediate(obj);
        Console.SetOut(_console);
    }

    protected void Start(params CardInfo[] cards)
    {
        MainMenuScene.Load(cards);
        Loader = new GameObject("BepInEx_Manager");
        Loader.AddComponent<Plugin.Plugin>();
        MainMenuHandler.instance.MainMenu.Open();
    }

    protected static CardInfo Card(string name, CardInfo.Rarity rarity = CardInfo.Rarity.Common, string description = "",
        params string[] statKeys)
    {
        var card = new GameObject(name).AddComponent<CardInfo>();
        card.cardName = name;
        card.cardDescription = description;
        card.rarity = rarity;
        card.cardStats = statKeys.Select(key => new CardInfoStat { positive = true, LocalizedStat = new LocalizedString("Stats", key) }).ToArray();
        return card;
    }

    /// <summary>
    /// Only active buttons are searched, and exactly one must show the label; Single throws on none
    /// or several, which fails the test.
    /// </summary>
    protected static void Click(string label) => Object.FindObjectsOfType<Button>(false)
        .Single(button => button.GetComponentInChildren<TMP_Text>().text == label).onClick.Invoke();

    protected static string[] Labels(Component page) =>
        page.GetComponentsInChildren<Button>(true).Select(button => button.GetComponentInChildren<TMP_Text>(true).text).ToArray();

    /// <summary>
    /// Needs exactly one active catalog view and returns its texts named Name or NoMatch in
    /// hierarchy order.
    /// </summary>
    protected static string[] Shown() => Object.FindObjectsOfType<CardCatalogView>(false).Single()
        .GetComponentsInChildren<TMP_Text>().Where(text => text.name is "Name" or "NoMatch").Select(text => text.text).ToArray();

    /// <summary>
    /// Null when no view has been built; inactive objects are included, so a closed catalog page is
    /// still found.
    /// </summary>
    protected static ListMenuPage Catalog => Object.FindObjectsOfType<CardCatalogView>(true).SingleOrDefault()?.GetComponentInParent<ListMenuPage>(true);

    protected static TMP_InputField Search => Object.FindObjectsOfType<TMP_InputField>(true).SingleOrDefault();

    /// <summary>Rarity, type and sort, in that order.</summary>
    protected static TMP_Dropdown[] Dropdowns => Object.FindObjectsOfType<TMP_Dropdown>(true);

    protected static EscapeMenuHandler EscapeMenu => Object.FindObjectsOfType<EscapeMenuHandler>(true).Single();

    protected static void Type(string text)
    {
        // The field is selected and activated first, as a click would do, and then gets one event
        // per character.
        EventSystem.current.SetSelectedGameObject(Search.gameObject);
        Search.ActivateInputField();
        foreach (var character in text)
            Search.ProcessEvent(new Event { character = character });
    }

    /// <summary>Ctrl+Backspace sends the key and a DEL character in one frame, as on Windows.</summary>
    protected static void Key(KeyCode key, bool ctrl = true)
    {
        var modifiers = ctrl ? EventModifiers.Control : EventModifiers.None;
        Search.ProcessEvent(new Event { keyCode = key, modifiers = modifiers });
        if (key == KeyCode.Backspace && ctrl)
            Search.ProcessEvent(new Event { character = '\u007f', modifiers = modifiers });
        Time.frameCount++;
    }

    /// <summary>The game's Escape press: the focused field first, then the escape menu, in one frame.</summary>
    protected static void Escape()
    {
        // The field only gets Escape while it is focused; the null-conditional keeps this working
        // before any search field exists.
        if (Search?.isFocused == true)
            Search.ProcessEvent(new Event { keyCode = KeyCode.Escape });
        EscapeMenu.ToggleEsc();
        Time.frameCount++;
    }
}
