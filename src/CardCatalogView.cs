/*
 * Builds and drives the card catalog page: a controls row whose changes come back through
 * OnFiltersChanged, and a scrolling list with one name-and-description entry per card. Build must
 * run first, since every other member uses the controls, list and no-match text it creates.
 * ShowCards rewrites the entry texts after building and on a locale change. ApplyFilter then
 * reorders, shows and hides those same entries from the stored filter state, so entries are never
 * rebuilt. Enable, disable and destroy are passed on to the controls.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoundsCardsOverview.Plugin;

/// <summary>
/// The catalog page: the controls row at the top, a scrolling list with one entry per card, and a
/// text shown when no card matches.
/// </summary>
internal sealed class CardCatalogView : MonoBehaviour
{
    private const float RowHeight = 96f;
    private const float Margin = 24f;
    /// <summary>
    /// Keyed by card, so the filter's card results map straight back to their entry and texts.
    /// </summary>
    private readonly Dictionary<CardInfo, (RectTransform Entry, TextMeshProUGUI Name, TextMeshProUGUI Description)> _entries = new();
    private CardCatalogControls _controls;
    private RectTransform _list;
    private TextMeshProUGUI _noMatch;
    private string _search = "";
    private CardInfo.Rarity? _rarity;
    private CardCatalogType _type;
    private CardCatalogSort _sort;

    internal static RectTransform NewRect(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    internal static void Fill(RectTransform rect) => CardCatalogControls.Stretch(rect, 0f, 1f);

    internal void Build(CardChoice cardChoice, TextMeshProUGUI template)
    {
        // Anchored to the top edge with a top-right pivot: in a 1000-wide page the row is 952 by
        // 96, inset 24 from the top and from both sides.
        var row = NewRect("Controls", transform);
        row.anchorMin = new Vector2(0f, 1f);
        row.anchorMax = row.pivot = Vector2.one;
        row.sizeDelta = new Vector2(-2f * Margin, RowHeight);
        row.anchoredPosition = new Vector2(-Margin, -Margin);
        _controls = new CardCatalogControls(row, template.font, OnFiltersChanged);

        _list = NewRect("List", transform);
        Fill(_list);
        _list.offsetMin = new Vector2(Margin, Margin);
        // The list's top stops below the row and its two margins: 96 + 2 × 24 = 144 from the top.
        _list.offsetMax = new Vector2(-Margin, -(RowHeight + 2f * Margin));
        var scroll = _list.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false;
        scroll.viewport = NewRect("Viewport", _list);
        Fill(scroll.viewport);
        scroll.viewport.gameObject.AddComponent<RectMask2D>();
        scroll.content = NewRect("Content", scroll.viewport);
        // Content spans the viewport's width and hangs from its top, so the size fitter grows it
        // downward.
        scroll.content.anchorMin = new Vector2(0f, 1f);
        scroll.content.anchorMax = scroll.content.pivot = Vector2.one;
        Stack(scroll.content, 12f);
        // The content grows with its entries, so the scroll range follows the filtered list.
        scroll.content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        // Null slots in the card list get no entry.
        foreach (var card in cardChoice.cards)
            if (card != null)
            {
                var entry = NewRect(card.name, scroll.content);
                Stack(entry, 4f);
                _entries[card] = (entry, NewText("Name", entry, 30f, CardCatalogControls.Ink),
                    NewText("Description", entry, 22f, CardCatalogControls.Muted));
            }
        // Placed under the list, not the content, so ApplyFilter's reordering never moves it; its
        // text stays empty until RefreshLocale sets it.
        _noMatch = NewText("NoMatch", _list, 28f, CardCatalogControls.Muted);
        ShowCards();
    }

    /// <summary>
    /// Card names and descriptions are read again, so they and the culture's order follow the
    /// language.
    /// </summary>
    internal void RefreshLocale(bool russian)
    {
        _controls.RefreshLabels();
        _noMatch.text = russian ? "Нет подходящих карт" : "No cards match";
        ShowCards();
    }

    /// <summary>
    /// The list ends above the back button, which sits at the bottom left.
    /// </summary>
    internal void SetBackButton(RectTransform back, float height)
    {
        back.anchorMin = back.anchorMax = back.pivot = Vector2.zero;
        // Keeps the button's width; with a height of 60 the list's bottom moves up to 60 + 2 × 24
        // = 108.
        back.sizeDelta = new Vector2(back.sizeDelta.x, height);
        back.anchoredPosition = new Vector2(Margin, Margin);
        _list.offsetMin = new Vector2(Margin, height + 2f * Margin);
    }

    internal bool TryCloseControls() => _controls.TryClose();

    private void OnEnable() => _controls.OnShow();

    private void OnDisable() => _controls.OnHide();

    private void OnDestroy() => _controls.Dispose();

    private void OnFiltersChanged(string search, CardInfo.Rarity? rarity, CardCatalogType type, CardCatalogSort sort)
    {
        _search = search;
        _rarity = rarity;
        _type = type;
        _sort = sort;
        ApplyFilter();
    }

    private void ShowCards()
    {
        foreach (var pair in _entries)
        {
            pair.Value.Name.text = pair.Key.CardName;
            pair.Value.Description.text = pair.Key.CardDescription;
        }
        ApplyFilter();
    }

    /// <summary>
    /// Matching entries show in the filter's order; the rest are hidden.
    /// </summary>
    private void ApplyFilter()
    {
        // All entries are hidden first, then each match is made active at sibling index i: matches
        // [C, A] put C first and A second, with the hidden entries after them.
        var shown = CardCatalogData.Filter(_entries.Keys, _search, _rarity, _type, _sort);
        foreach (var pair in _entries)
            pair.Value.Entry.gameObject.SetActive(false);
        for (var i = 0; i < shown.Count; i++)
        {
            var entry = _entries[shown[i]].Entry;
            entry.SetSiblingIndex(i);
            entry.gameObject.SetActive(true);
        }
        _noMatch.gameObject.SetActive(shown.Count == 0);
    }

    private static void Stack(RectTransform parent, float spacing)
    {
        var layout = parent.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = spacing;
        layout.childControlWidth = layout.childControlHeight = true;
        // Width and height are driven by the layout, but heights are not stretched, so each child
        // keeps its preferred height.
        layout.childForceExpandHeight = false;
    }

    private TextMeshProUGUI NewText(string name, RectTransform parent, float size, Color color)
    {
        var text = NewRect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = _controls.Font;
        text.fontSize = size;
        text.color = color;
        text.alignment = TextAlignmentOptions.TopLeft;
        text.raycastTarget = false;
        return text;
    }
}
