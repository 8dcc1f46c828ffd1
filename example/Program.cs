// The host's part: loads the main-menu scene stand-in with the cards of a JSON file, adds the
// plugin as the mod loader does and opens the main menu. Then it runs one command a line, ends a
// frame and prints the screen (the visible text of the top page).
using System.Reflection;
using System.Text.Json;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Object = UnityEngine.Object;

var cards = JsonDocument.Parse(File.ReadAllText(args[0])).RootElement.EnumerateArray().Select(ReadCard).ToArray();
MainMenuScene.Load(cards);
var loader = new GameObject("BepInEx_Manager");
// The type is the single one in the plugin's assembly that carries BepInPlugin; adding it to an
// active object runs Awake and OnEnable at once, and unload later destroys it together with
// loader.
loader.AddComponent(typeof(RoundsCardsOverview.Plugin.Plugin).Assembly.GetTypes()
    .Single(type => type.GetCustomAttribute<BepInPlugin>() != null));
MainMenuHandler.instance.MainMenu.Open();
PrintScreen();

while (Console.ReadLine() is { } line)
{
    Console.WriteLine($"> {line}");
    // Only the first space splits: 'choose Sort by 2' gives the command 'choose' and the rest
    // 'Sort by 2'.
    var words = line.Trim().Split(' ', 2);
    var rest = words.Length > 1 ? words[1] : "";
    // Found before the command runs, so type, key and escape reach a field focused by an earlier
    // line, and reach nothing when none is focused.
    var focused = Object.FindObjectsOfType<TMP_InputField>(false).FirstOrDefault(field => field.isFocused);
    switch (words[0])
    {
        case "click":
            // Matches the first active button whose first text reads exactly the rest; with none,
            // only the message prints.
            var button = Object.FindObjectsOfType<Button>(false).FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>()?.text == rest);
            if (button == null)
                Console.WriteLine($"no button \"{rest}\"");
            button?.onClick.Invoke();
            break;
        case "focus":
            // The rest is ignored; the first active field is taken, and First throws when there is
            // none.
            var search = Object.FindObjectsOfType<TMP_InputField>(false).First();
            EventSystem.current.SetSelectedGameObject(search.gameObject);
            search.ActivateInputField();
            break;
        case "type":
            foreach (var character in rest)
                focused?.ProcessEvent(new UnityEngine.Event { character = character });
            break;
        case "key":
            var keyWords = rest.Split(' ');
            var modifiers = keyWords.Contains("ctrl") ? EventModifiers.Control : EventModifiers.None;
            // 'key backspace ctrl' sends Backspace with Control: the first word is the key,
            // matched without regard to case, and ctrl may follow anywhere after it.
            var key = Enum.Parse<KeyCode>(keyWords[0], true);
            focused?.ProcessEvent(new UnityEngine.Event { keyCode = key, modifiers = modifiers });
            // On Windows, Ctrl+Backspace also sends a DEL character in the same frame.
            if (key == KeyCode.Backspace && modifiers == EventModifiers.Control)
                focused?.ProcessEvent(new UnityEngine.Event { character = '\u007f', modifiers = modifiers });
            break;
        case "open":
            Dropdown(rest)?.Show();
            break;
        case "choose":
            // The label is before the last space and the index after it: 'choose Sort by 2' sets
            // option 2 of the dropdown labelled 'Sort by', which raises onValueChanged only if the
            // index changed.
            var at = rest.LastIndexOf(' ');
            var dropdown = Dropdown(rest[..at]);
            dropdown.value = int.Parse(rest[(at + 1)..]);
            dropdown.Hide();
            break;
        case "escape":
            // A focused field ends its edit first; the escape menu is toggled in any case, and
            // Single needs exactly one handler, inactive ones counted.
            focused?.ProcessEvent(new UnityEngine.Event { keyCode = KeyCode.Escape });
            var escapeMenu = Object.FindObjectsOfType<EscapeMenuHandler>(true).Single();
            escapeMenu.ToggleEsc();
            Console.WriteLine($"escape menu: {(escapeMenu.isOpen ? "open" : "closed")}");
            break;
        case "locale":
            LocalizationSettings.SelectedLocale = Locale.CreateLocale(rest);
            break;
        case "unload":
            Object.Destroy(loader);
            break;
        case "screen":
            break;
        default:
            Console.WriteLine($"unknown command \"{words[0]}\"");
            break;
    }
    Time.frameCount++;
    PrintScreen();
}

static CardInfo ReadCard(JsonElement json)
{
    var card = new GameObject(json.GetProperty("name").GetString(), typeof(Gun), typeof(Block), typeof(CharacterStatModifiers))
        .AddComponent<CardInfo>();
    card.cardName = card.name;
    card.cardDescription = json.GetProperty("description").GetString();
    card.rarity = Enum.Parse<CardInfo.Rarity>(json.GetProperty("rarity").GetString());
    card.cardStats = json.TryGetProperty("stats", out var stats)
        ? stats.EnumerateArray().Select(stat => new CardInfoStat
        {
            positive = stat.GetProperty("positive").GetBoolean(),
            LocalizedStat = new LocalizedString("Stats", stat.GetProperty("key").GetString())
        }).ToArray()
        : Array.Empty<CardInfoStat>();
    // Each member of a gun, block or characterStats object sets the public field of that name on
    // its component, deserialized to the field's type; a name with no public field leaves info
    // null, and SetValue then throws.
    foreach (var (property, component) in new (string, Component)[]
    {
        ("gun", card.GetComponent<Gun>()), ("block", card.GetComponent<Block>()),
        ("characterStats", card.GetComponent<CharacterStatModifiers>())
    })
        if (json.TryGetProperty(property, out var fields))
            foreach (var field in fields.EnumerateObject())
            {
                var info = component.GetType().GetField(field.Name);
                info.SetValue(component, field.Value.Deserialize(info.FieldType));
            }
    return card;
}

// The label is a sibling named Label under the dropdown's parent, not the dropdown's own caption;
// the first active match wins, or null when none matches.
static TMP_Dropdown Dropdown(string label) => Object.FindObjectsOfType<TMP_Dropdown>(false)
    .FirstOrDefault(dropdown => dropdown.transform.parent.Find("Label")?.GetComponent<TMP_Text>().text == label);

static void PrintScreen()
{
    var page = Object.FindObjectsOfType<ListMenuPage>(false).FirstOrDefault(p => p.IsOpen);
    Console.WriteLine("----");
    foreach (var text in page == null ? Array.Empty<TMP_Text>() : page.GetComponentsInChildren<TMP_Text>())
    {
        if (!text.enabled || string.IsNullOrEmpty(text.text))
            continue;
        var dropdown = text.transform.parent.GetComponent<TMP_Dropdown>();
        // Order matters: button text prints as [text] and field text as |text|. A dropdown caption
        // prints as <text v> plus, while open, one indented line per option with * on the chosen
        // one. A Description text is indented.
        if (text.GetComponentInParent<Button>() != null)
            Console.WriteLine($"[{text.text}]");
        else if (text.GetComponentInParent<TMP_InputField>() is { } field)
            Console.WriteLine($"|{text.text}|{(field.isFocused ? " (focused)" : "")}");
        else if (dropdown != null)
            Console.WriteLine($"<{text.text} v>" + string.Concat(dropdown.IsExpanded
                ? dropdown.options.Select((option, i) => $"\n    {i} {option.text}{(i == dropdown.value ? " *" : "")}")
                : Array.Empty<string>()));
        else
            Console.WriteLine(text.name == "Description" ? $"    {text.text}" : text.text);
    }
}
