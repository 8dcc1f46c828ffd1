// Stand-in for Unity's uGUI and TextMeshPro: the controls keep their state and raise their events,
// and the layout types only hold their settings (nothing is laid out or drawn). It is not Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Vector4 raycastPadding;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Type type;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, selectedColor, pressedColor;
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic;
        public ColorBlock colors;
        public Navigation navigation;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();
    }

    public class Toggle : Selectable
    {
        public Graphic graphic;
    }

    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : MonoBehaviour
    {
        public float flexibleWidth;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        public FitMode verticalFit;
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content, viewport;
        public bool horizontal = true;
    }

    public class RectMask2D : MonoBehaviour { }
}

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis }

    public enum TextAlignmentOptions { TopLeft, MidlineLeft }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public struct TMP_CharacterInfo
    {
        public int index;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo;
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing, enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;

        /// <summary>One entry per string index; the array keeps a spare one for the end of the text, where a caret can stand.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                // Rich text tags are not parsed here, so entry i always maps to string index i; in
                // TextMeshPro, tags make the two differ.
                var count = (text ?? "").Length;
                return new TMP_TextInfo
                {
                    characterCount = count,
                    characterInfo = Enumerable.Range(0, count + 1).Select(i => new TMP_CharacterInfo { index = i }).ToArray()
                };
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_FontAsset : UnityEngine.Object
    {
        /// <summary>The characters the asset holds; null for a dynamic asset, which holds any character.</summary>
        public string characters;
        public List<TMP_FontAsset> fallbackFontAssetTable;
        public Texture2D[] atlasTextures;
        public Material material;

        public bool HasCharacters(string text) => HasCharacters(text, out _, false, false);

        public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks, bool tryAddCharacter)
        {
            missingCharacters = text.Where(c => !Holds(c, searchFallbacks)).Select(c => (uint)c).ToArray();
            return missingCharacters.Length == 0;
        }

        private bool Holds(char c, bool searchFallbacks) =>
            characters == null || characters.IndexOf(c) >= 0
            || searchFallbacks && fallbackFontAssetTable != null && fallbackFontAssetTable.Any(f => f != null && f.Holds(c, true));

        public static TMP_FontAsset CreateFontAsset(Font font) =>
            new() { name = font.name, atlasTextures = new[] { new Texture2D() }, material = new Material() };
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard }
        public ContentType contentType;
        public bool restoreOriginalTextOnEscape = true, richText = true, customCaretColor, readOnly;
        public Color caretColor, selectionColor;
        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public UnityEvent<string> onValueChanged = new(), onEndEdit = new();
        public int selectionStringAnchorPosition, selectionStringFocusPosition;
        private string _text = "";

        public bool isFocused { get; private set; }
        public bool wasCanceled { get; private set; }

        /// <summary>
        /// Read-only here: TextMeshPro's text setter, which also raises onValueChanged, is not
        /// provided, so SetTextWithoutNotify is the only way to change the text.
        /// </summary>
        public string text => _text;

        public int stringPosition
        {
            get => selectionStringFocusPosition;
            set => selectionStringAnchorPosition = selectionStringFocusPosition = Mathf.Clamp(value, 0, _text.Length);
        }

        public int caretPosition
        {
            get => stringPosition;
            set => stringPosition = textComponent.textInfo.characterInfo[value].index;
        }

        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? "";
            textComponent.text = _text;
            placeholder.enabled = _text.Length == 0;
            stringPosition = stringPosition;
        }

        /// <summary>
        /// Focus is taken at once and the caret goes to the end; TextMeshPro activates on its next
        /// update and by default selects all the text.
        /// </summary>
        public void ActivateInputField()
        {
            isFocused = true;
            wasCanceled = false;
            stringPosition = _text.Length;
        }

        public void DeactivateInputField()
        {
            if (!isFocused)
                return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        /// <summary>Hands a key event of the focused field to its key handling.</summary>
        public void ProcessEvent(Event evt)
        {
            if (isFocused)
                KeyPressed(evt);
        }

        /// <summary>Typed characters, Backspace and Delete edit the text; Escape cancels the edit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void KeyPressed(Event evt)
        {
            var start = Math.Min(selectionStringAnchorPosition, selectionStringFocusPosition);
            var end = Math.Max(selectionStringAnchorPosition, selectionStringFocusPosition);
            var insert = "";
            // restoreOriginalTextOnEscape is ignored: the text stays as edited, while TextMeshPro
            // puts back the text from before the edit.
            if (evt.keyCode == KeyCode.Escape)
            {
                wasCanceled = true;
                DeactivateInputField();
                return;
            }
            // Arrow keys, Home, End, Return and Ctrl shortcuts do nothing here, unlike in
            // TextMeshPro.
            if (evt.keyCode == KeyCode.Backspace && start == end)
                start = Math.Max(0, start - 1);
            else if (evt.keyCode == KeyCode.Delete && start == end)
                end = Math.Min(_text.Length, end + 1);
            else if (evt.keyCode == KeyCode.None && evt.character != 0 && !char.IsControl(evt.character))
                insert = evt.character.ToString();
            else if (evt.keyCode is not (KeyCode.Backspace or KeyCode.Delete))
                return;
            if (start == end && insert.Length == 0)
                return;
            SetTextWithoutNotify(_text.Remove(start, end - start).Insert(start, insert));
            stringPosition = start + insert.Length;
            onValueChanged.Invoke(_text);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
        }

        public RectTransform template;
        public TMP_Text captionText, itemText;
        public List<OptionData> options = new();
        public UnityEvent<int> onValueChanged = new();
        private int _value;

        public bool IsExpanded { get; private set; }

        public int value
        {
            get => _value;
            set
            {
                if (value == _value)
                    return;
                SetValueWithoutNotify(value);
                onValueChanged.Invoke(_value);
            }
        }

        public void SetValueWithoutNotify(int input)
        {
            _value = Math.Max(0, Math.Min(input, options.Count - 1));
            RefreshShownValue();
        }

        public void RefreshShownValue() => captionText.text = _value < options.Count ? options[_value].text : "";

        public void ClearOptions() => options.Clear();

        public void AddOptions(List<string> labels)
        {
            options.AddRange(labels.Select(label => new OptionData { text = label }));
            RefreshShownValue();
        }

        /// <summary>
        /// Only the flag changes; TextMeshPro builds the item list from the template when the
        /// dropdown opens.
        /// </summary>
        public void Show() => IsExpanded = true;

        public void Hide() => IsExpanded = false;
    }

    /// <summary>Builds the controls with the children that the stock ones have.</summary>
    public static class TMP_DefaultControls
    {
        public struct Resources { }

        public static GameObject CreateInputField(Resources resources)
        {
            var root = new GameObject("InputField (TMP)", typeof(RectTransform), typeof(Image));
            var area = Child<RectMask2D>("Text Area", root.transform);
            var field = root.AddComponent<TMP_InputField>();
            field.textViewport = (RectTransform)area.transform;
            field.placeholder = Child<TextMeshProUGUI>("Placeholder", area.transform);
            field.textComponent = Child<TextMeshProUGUI>("Text", area.transform);
            field.SetTextWithoutNotify("");
            return root;
        }

        public static GameObject CreateDropdown(Resources resources)
        {
            var root = new GameObject("Dropdown", typeof(RectTransform), typeof(Image));
            var dropdown = root.AddComponent<TMP_Dropdown>();
            dropdown.captionText = Child<TextMeshProUGUI>("Label", root.transform);
            Child<Image>("Arrow", root.transform);
            // The template has no Viewport or Scrollbar here; the stock dropdown puts Content
            // under a Viewport beside a Scrollbar.
            var template = Child<Image>("Template", root.transform);
            template.gameObject.SetActive(false);
            dropdown.template = template.rectTransform;
            var content = Child<RectTransform>("Content", template.transform);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            var item = Child<Toggle>("Item", content);
            var itemRect = (RectTransform)item.transform;
            itemRect.anchorMin = new Vector2(0f, 0.5f);
            itemRect.anchorMax = new Vector2(1f, 0.5f);
            item.targetGraphic = Child<Image>("Item Background", item.transform);
            item.graphic = Child<Image>("Item Checkmark", item.transform);
            dropdown.itemText = Child<TextMeshProUGUI>("Item Label", item.transform);
            return root;
        }

        private static T Child<T>(string name, Transform parent) where T : Component
        {
            var child = new GameObject(name, typeof(RectTransform), typeof(T));
            child.transform.SetParent(parent, false);
            return child.GetComponent<T>();
        }
    }
}
