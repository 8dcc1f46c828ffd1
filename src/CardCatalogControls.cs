/*
 * Builds a row of four labelled filter controls, a search field and rarity, type and sort
 * dropdowns, under a given parent and styles them in the catalog's colors. Any edit or selection
 * reports the whole current filter through the callback passed to the constructor. Labels and
 * option texts come from RefreshLabels, which switches between Russian and English based on the
 * selected locale. To show the Russian text, the given font gets a local copy with a Cyrillic
 * fallback when it lacks those glyphs. Dispose destroys the font objects created here and undoes
 * what OnShow changed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

namespace RoundsCardsOverview.Plugin;

internal sealed class CardCatalogControls : IDisposable
{
    /// <summary>
    /// Used to test whether a font, with its fallbacks, can draw every upper and lower case Russian
    /// letter.
    /// </summary>
    private const string Cyrillic = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";

    internal static readonly Color Ink = new(0.96f, 0.96f, 0.98f);
    internal static readonly Color Muted = new(0.69f, 0.72f, 0.78f);
    private static readonly Color Accent = new(1f, 0.64f, 0.23f);
    private static readonly Color FieldColor = new(0.16f, 0.19f, 0.25f);
    /// <summary>
    /// Indexed by the rarity dropdown value, so option 0 ("Any") maps to null, meaning no rarity
    /// filter, and 1 to 3 map to Common, Uncommon and Rare.
    /// </summary>
    private static readonly CardInfo.Rarity?[] Rarities =
    {
        null, CardInfo.Rarity.Common, CardInfo.Rarity.Uncommon, CardInfo.Rarity.Rare
    };
    private readonly TMP_InputField _search;
    private readonly TMP_Dropdown _rarity, _type, _sort;
    /// <summary>
    /// One caption per slot, filled by CreateSlot in slot order: search, rarity, type, sort.
    /// </summary>
    private readonly TextMeshProUGUI[] _labels = new TextMeshProUGUI[4];
    private readonly Action<string, CardInfo.Rarity?, CardCatalogType, CardCatalogSort> _onChanged;
    private TMP_FontAsset _localFont, _generatedFallback;
    private UnityEngine.Font _systemFont;
    private readonly List<TMP_Text> _fpsRaycastTargets = new();
    /// <summary>
    /// Frame on which the search field's editing was cancelled; -1 matches no frame.
    /// </summary>
    private int _searchCancelFrame = -1;

    internal TMP_FontAsset Font { get; }

    internal CardCatalogControls(RectTransform parent, TMP_FontAsset font,
        Action<string, CardInfo.Rarity?, CardCatalogType, CardCatalogSort> onChanged)
    {
        _onChanged = onChanged;
        var layout = parent.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 18f;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        // If building fails part way, Dispose frees any font objects already created before the
        // exception propagates.
        try
        {
            Font = WithCyrillic(font);
            _search = CreateSearch(CreateSlot(parent, 0, 1.9f, Font), Font);
            _rarity = CreateDropdown(CreateSlot(parent, 1, 1f, Font), "Rarity", Font);
            _type = CreateDropdown(CreateSlot(parent, 2, 1.2f, Font), "Type", Font);
            _sort = CreateDropdown(CreateSlot(parent, 3, 1.35f, Font), "Sort", Font);
            RefreshLabels();
        }
        catch { Dispose(); throw; }
        // Listeners are attached only after all four controls exist, because NotifyChanged reads
        // every one of them.
        _search.onValueChanged.AddListener((string _) => NotifyChanged());
        _search.onEndEdit.AddListener((string _) =>
        {
            // Remembers the frame of a cancelled edit so TryClose can treat that same key press as
            // already handled.
            if (_search.wasCanceled)
                _searchCancelFrame = Time.frameCount;
        });
        _rarity.onValueChanged.AddListener((int _) => NotifyChanged());
        _type.onValueChanged.AddListener((int _) => NotifyChanged());
        _sort.onValueChanged.AddListener((int _) => NotifyChanged());
    }

    /// <summary>
    /// Turns off click blocking on every DebugFPS frame-rate label, read through its private field,
    /// and records only the labels it changed so OnHide can restore exactly those.
    /// </summary>
    internal void OnShow()
    {
        FieldInfo field = AccessTools.Field(typeof(DebugFPS), "m_frameRateText");
        if (field == null)
            return;
        foreach (DebugFPS fps in UnityEngine.Object.FindObjectsOfType<DebugFPS>(true))
            if (field.GetValue(fps) is TMP_Text label && label != null && label.raycastTarget)
            {
                label.raycastTarget = false;
                _fpsRaycastTargets.Add(label);
            }
    }

    internal void OnHide()
    {
        foreach (TMP_Text label in _fpsRaycastTargets)
            if (label != null)
                label.raycastTarget = true;
        _fpsRaycastTargets.Clear();
    }

    /// <summary>
    /// The option order here must follow the enum order, since NotifyChanged casts the type and
    /// sort indexes directly to CardCatalogType and CardCatalogSort.
    /// </summary>
    internal void RefreshLabels()
    {
        Locale locale = LocalizationSettings.SelectedLocale;
        bool ru = locale != null && locale.Identifier.Code.StartsWith("ru", StringComparison.OrdinalIgnoreCase);
        string[] labels = ru
            ? new[] { "Поиск", "Редкость", "Тип", "Сортировка" }
            : new[] { "Search", "Rarity", "Type", "Sort" };
        for (var i = 0; i < _labels.Length; i++)
            _labels[i].text = labels[i];
        _search.placeholder.GetComponent<TMP_Text>().text = ru ? "Имя или описание" : "Name or description";
        SetOptions(_rarity, ru ? new[] { "Любая", "Обычные", "Необычные", "Редкие" }
            : new[] { "Any", "Common", "Uncommon", "Rare" });
        SetOptions(_type, ru
            ? new[] { "Любой", "Влияет на атаку", "Влияет на блок", "Здоровье", "Урон", "Скорость пули",
                "Скорость атаки", "Отскоки", "Время перезарядки", "Похищение здоровья", "Другие свойства" }
            : new[] { "Any", "Affects attack", "Affects block", "Health", "Damage", "Bullet speed",
                "Attack speed", "Bounces", "Reload time", "Life steal", "Other properties" });
        SetOptions(_sort, ru ? new[] { "По имени", "По редкости" } : new[] { "Name", "Rarity" });
    }

    /// <summary>
    /// Closes one thing per call, innermost first: an open dropdown list, then a focused search
    /// field. Returns true when it consumed the close request, including when the search edit was
    /// cancelled on this same frame.
    /// </summary>
    internal bool TryClose()
    {
        foreach (TMP_Dropdown dropdown in new[] { _rarity, _type, _sort })
            if (dropdown.IsExpanded)
            {
                dropdown.Hide();
                return true;
            }
        if (_search.isFocused)
        {
            _search.DeactivateInputField();
            EventSystem current = EventSystem.current;
            // Clears the selection too; otherwise the field stays selected after being
            // deactivated.
            if (current != null && current.currentSelectedGameObject == _search.gameObject)
                current.SetSelectedGameObject(null);
            return true;
        }
        return _searchCancelFrame == Time.frameCount;
    }

    private void NotifyChanged()
        => _onChanged(_search.text, Rarities[_rarity.value], (CardCatalogType)_type.value, (CardCatalogSort)_sort.value);

    /// <summary>
    /// The width is a flexible-width weight, so the search slot (1.9) is wider than rarity (1),
    /// type (1.2) and sort (1.35). The caption fills the top 29% of the slot.
    /// </summary>
    private RectTransform CreateSlot(RectTransform parent, int index, float width, TMP_FontAsset font)
    {
        RectTransform slot = CardCatalogView.NewRect("Field", parent);
        slot.gameObject.AddComponent<LayoutElement>().flexibleWidth = width;
        RectTransform label = CardCatalogView.NewRect("Label", slot);
        Stretch(label, 0.71f, 1f);
        _labels[index] = label.gameObject.AddComponent<TextMeshProUGUI>();
        StyleText(_labels[index], font, 22f, Muted);
        return slot;
    }

    private static TMP_InputField CreateSearch(RectTransform slot, TMP_FontAsset font)
    {
        TMP_InputField field = TMP_DefaultControls
            .CreateInputField(default(TMP_DefaultControls.Resources)).GetComponent<TMP_InputField>();
        SetControlRect(field, slot, "Search");
        field.gameObject.AddComponent<CardCatalogSearchEditing>();
        field.targetGraphic = field.GetComponent<Image>();
        StyleSelectable(field);
        // Escape keeps the typed text, and rich text is off so typed tags show literally instead
        // of being parsed.
        field.contentType = TMP_InputField.ContentType.Standard;
        field.restoreOriginalTextOnEscape = false;
        field.richText = false;
        field.customCaretColor = true;
        field.caretColor = Ink;
        field.selectionColor = new Color(Accent.r, Accent.g, Accent.b, 0.43f);
        field.textViewport.offsetMin = new Vector2(15f, 2f);
        field.textViewport.offsetMax = new Vector2(-15f, -2f);
        StyleText(field.textComponent, font, 27f, Ink);
        // Unlike the shared style, typed text keeps a fixed size and is not cut with an ellipsis.
        field.textComponent.enableAutoSizing = false;
        field.textComponent.overflowMode = TextOverflowModes.Overflow;
        TMP_Text placeholder = field.placeholder.GetComponent<TMP_Text>();
        StyleText(placeholder, font, 27f, Muted);
        placeholder.fontStyle = FontStyles.Normal;
        return field;
    }

    private static TMP_Dropdown CreateDropdown(RectTransform slot, string name, TMP_FontAsset font)
    {
        TMP_Dropdown dropdown = TMP_DefaultControls
            .CreateDropdown(default(TMP_DefaultControls.Resources)).GetComponent<TMP_Dropdown>();
        SetControlRect(dropdown, slot, name);
        dropdown.template.anchoredPosition = new Vector2(0f, -4f);

        Image box = dropdown.GetComponent<Image>();
        box.type = Image.Type.Simple;
        box.raycastTarget = true;
        box.raycastPadding = Vector4.zero;
        dropdown.targetGraphic = box;
        StyleSelectable(dropdown);
        StyleText(dropdown.captionText, font, 27f, Ink);
        dropdown.captionText.rectTransform.offsetMin = new Vector2(15f, 1f);
        dropdown.captionText.rectTransform.offsetMax = new Vector2(-38f, -1f);

        RectTransform arrow = (RectTransform)dropdown.transform.Find("Arrow");
        arrow.anchoredPosition = new Vector2(-20f, 0f);
        // The default arrow image is hidden and replaced by two accent strokes rotated -45 and 45
        // degrees that form a chevron.
        arrow.GetComponent<Image>().enabled = false;
        AddChevronStroke(arrow, -4f, -45f);
        AddChevronStroke(arrow, 4f, 45f);
        dropdown.template.GetComponent<Image>().color = FieldColor;
        Transform item = dropdown.itemText.transform.parent;
        ((RectTransform)item).sizeDelta = new Vector2(0f, 48f);
        ((RectTransform)item.parent).sizeDelta = new Vector2(0f, 56f);
        Toggle toggle = item.GetComponent<Toggle>();
        StyleSelectable(toggle);
        toggle.graphic.color = Accent;
        RectTransform check = (RectTransform)toggle.graphic.transform;
        // The checkmark becomes a thin 4 by 22 accent bar at the left edge of the selected item.
        check.sizeDelta = new Vector2(4f, 22f);
        check.anchoredPosition = new Vector2(12f, 0f);
        StyleText(dropdown.itemText, font, 25f, Ink);
        dropdown.itemText.rectTransform.offsetMin = new Vector2(26f, 1f);
        return dropdown;
    }

    private static void SetControlRect(Selectable field, RectTransform slot, string name)
    {
        field.name = name;
        RectTransform rect = (RectTransform)field.transform;
        rect.SetParent(slot, false);
        // The control fills the bottom 64% of its slot, below the caption.
        Stretch(rect, 0f, 0.64f);
    }

    /// <summary>
    /// Anchors the rect across the parent's full width between the given height fractions, with
    /// zero offsets.
    /// </summary>
    internal static void Stretch(RectTransform rect, float bottom, float top)
    {
        rect.anchorMin = new Vector2(0f, bottom);
        rect.anchorMax = new Vector2(1f, top);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    private static void StyleText(TMP_Text text, TMP_FontAsset font, float size, Color color)
    {
        text.font = font;
        text.color = color;
        // Text auto-sizes between 14 and the given size, stays on one line and ends with an
        // ellipsis when too long; it ignores clicks so the control underneath receives them.
        text.fontSize = text.fontSizeMax = size;
        text.fontSizeMin = 14f;
        text.enableAutoSizing = true;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.raycastTarget = false;
    }

    private static void StyleSelectable(Selectable selectable)
    {
        // The graphic is white so the color block tints alone give the final field colors.
        selectable.targetGraphic.color = Color.white;
        ColorBlock colors = selectable.colors;
        colors.normalColor = FieldColor;
        colors.highlightedColor = new Color(0.24f, 0.28f, 0.37f);
        colors.selectedColor = new Color(0.27f, 0.3f, 0.4f);
        colors.pressedColor = new Color(0.31f, 0.34f, 0.43f);
        selectable.colors = colors;
    }

    private static void AddChevronStroke(RectTransform parent, float x, float angle)
    {
        RectTransform stroke = CardCatalogView.NewRect("Chevron", parent);
        stroke.sizeDelta = new Vector2(11f, 2.5f);
        stroke.anchoredPosition = new Vector2(x, -1f);
        stroke.localRotation = Quaternion.Euler(0f, 0f, angle);
        Image image = stroke.gameObject.AddComponent<Image>();
        image.color = Accent;
        image.raycastTarget = false;
    }

    /// <summary>
    /// Replaces the options while keeping the current choice, clamped to the new count, and without
    /// firing onValueChanged. The list height fits every row plus 8: with rows 48 high, the eleven
    /// type options give 48 × 11 + 8 = 536.
    /// </summary>
    private static void SetOptions(TMP_Dropdown dropdown, string[] labels)
    {
        int selected = dropdown.value;
        dropdown.ClearOptions();
        dropdown.AddOptions(new List<string>(labels));
        float rowHeight = ((RectTransform)dropdown.itemText.transform.parent).rect.height;
        dropdown.template.sizeDelta = new Vector2(0f, rowHeight * labels.Length + 8f);
        dropdown.SetValueWithoutNotify(Mathf.Clamp(selected, 0, labels.Length - 1));
        dropdown.RefreshShownValue();
    }

    private TMP_FontAsset WithCyrillic(TMP_FontAsset primary)
    {
        // Checks the font and its fallbacks without adding glyphs; if everything is already
        // present the font is used unchanged.
        if (primary.HasCharacters(Cyrillic, out uint[] _, true, false))
            return primary;
        TMP_FontAsset cyrillic = Array.Find(Resources.FindObjectsOfTypeAll<TMP_FontAsset>(),
            asset => asset != null && asset.HasCharacters(Cyrillic));
        if (cyrillic == null)
        {
            // When no loaded font covers Cyrillic, a font asset is generated from an
            // operating-system font; both objects are kept so Dispose can destroy them.
            _systemFont = UnityEngine.Font.CreateDynamicFontFromOSFont("Arial", 32);
            if (_systemFont != null)
                _generatedFallback = TMP_FontAsset.CreateFontAsset(_systemFont);
            cyrillic = _generatedFallback;
        }
        // Without any Cyrillic source the original font is returned and Russian letters may be
        // missing.
        if (cyrillic == null)
            return primary;

        // Copies the font and its fallback list so adding the Cyrillic fallback does not change
        // the shared primary asset.
        _localFont = UnityEngine.Object.Instantiate(primary);
        List<TMP_FontAsset> fallback = primary.fallbackFontAssetTable;
        _localFont.fallbackFontAssetTable = fallback == null
            ? new List<TMP_FontAsset>()
            : new List<TMP_FontAsset>(fallback);
        _localFont.fallbackFontAssetTable.Add(cyrillic);
        return _localFont;
    }

    public void Dispose()
    {
        OnHide();
        if (_localFont != null)
            UnityEngine.Object.Destroy(_localFont);
        if (_generatedFallback != null)
        {
            // The generated asset's atlas textures and material are destroyed along with it.
            foreach (Texture2D atlas in _generatedFallback.atlasTextures)
                if (atlas != null)
                    UnityEngine.Object.Destroy(atlas);
            if (_generatedFallback.material != null)
                UnityEngine.Object.Destroy(_generatedFallback.material);
            UnityEngine.Object.Destroy(_generatedFallback);
        }
        if (_systemFont != null)
            UnityEngine.Object.Destroy(_systemFont);
    }
}
