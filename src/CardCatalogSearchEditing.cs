/*
 * On Windows, makes Ctrl+Backspace and Ctrl+Delete in a focused, editable TMP_InputField that
 * carries this component delete a whole word. Install adds a Harmony prefix to KeyPressed; the
 * prefix returns true to let the original handler run and false to swallow the key. A backspace
 * can arrive as a Backspace key code or as a translated DEL character (U+007F), and per-component
 * frame state pairs the two forms so one press deletes once. Word boundaries come from sorting
 * characters into space, word and symbol runs while stepping over surrogate pairs.
 */
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Event = UnityEngine.Event;

namespace RoundsCardsOverview.Plugin;

internal sealed class CardCatalogSearchEditing : MonoBehaviour
{
    /// <summary>
    /// A value of -1 means no backspace is waiting to be paired; with _translatedBackspace it
    /// records which form arrived first in that frame.
    /// </summary>
    private int _backspaceFrame = -1;
    private bool _translatedBackspace;

    internal static void Install(Harmony harmony)
    {
        harmony.Patch(
            original: AccessTools.Method(typeof(TMP_InputField), "KeyPressed"),
            prefix: new HarmonyMethod(typeof(CardCatalogSearchEditing), nameof(BeforeKeyPressed)));
    }

    private static bool BeforeKeyPressed(TMP_InputField __instance, Event evt)
    {
        // Key combinations that include Shift, Alt or Command go to the default handler.
        if ((evt.modifiers & (EventModifiers.Shift | EventModifiers.Alt | EventModifiers.Command)) != 0)
            return true;

        var translatedBackspace = evt.keyCode == KeyCode.None && evt.character == '\u007f';
        var backward = translatedBackspace || evt.control && evt.keyCode == KeyCode.Backspace;
        if (!backward && (!evt.control || evt.keyCode != KeyCode.Delete))
            return true;

        if (SystemInfo.operatingSystemFamily != OperatingSystemFamily.Windows ||
            !__instance.isFocused ||
            __instance.readOnly ||
            !__instance.TryGetComponent<CardCatalogSearchEditing>(out var owner))
        {
            return true;
        }

        var input = EventSystem.current?.currentInputModule?.input;
        if (!string.IsNullOrEmpty(input?.compositionString ?? Input.compositionString))
            return true;

        // The matching second event of a pair is swallowed, because the first one already did the
        // deletion or let the default handler run.
        if (backward && owner.IsPairedBackspace(translatedBackspace))
            return false;

        // When text is selected, the default handler deletes the selection, and a translated
        // backspace is given the Backspace key code so that handler treats it as one.
        if (__instance.selectionStringAnchorPosition != __instance.selectionStringFocusPosition)
        {
            if (translatedBackspace)
                evt.keyCode = KeyCode.Backspace;

            return true;
        }

        DeleteWord(__instance, backward);
        return false;
    }

    /// <summary>
    /// Returns true only when the other form of backspace was already seen in this same frame. The
    /// state is then cleared, so a third event starts a new pair.
    /// </summary>
    private bool IsPairedBackspace(bool translated)
    {
        var frame = Time.frameCount;
        if (_backspaceFrame == frame && _translatedBackspace != translated)
        {
            _backspaceFrame = -1;
            return true;
        }

        _backspaceFrame = frame;
        _translatedBackspace = translated;
        return false;
    }

    private static void DeleteWord(TMP_InputField field, bool backward)
    {
        var value = field.text;
        var caret = field.stringPosition;
        var start = backward ? PreviousWordStart(value, caret) : caret;
        var end = backward ? caret : NextWordStart(value, caret);
        if (start == end)
            return;

        // The text is set without notifying, and onValueChanged is raised once at the end, after
        // the string and caret positions are updated.
        field.SetTextWithoutNotify(value.Remove(start, end - start));
        field.stringPosition = start;

        var textInfo = field.textComponent.textInfo;
        var visible = 0;
        // Maps the string index to a visible character index; past the last character the caret
        // stands at characterCount.
        while (visible < textInfo.characterCount && textInfo.characterInfo[visible].index < start)
            visible++;

        field.caretPosition = visible;
        field.onValueChanged.Invoke(field.text);
    }

    /// <summary>
    /// Skips spaces, then one run of the same part. For "foo bar  " with the index at 9, spaces
    /// take it to 7 and the word "bar" takes it to 4, so "bar  " is deleted.
    /// </summary>
    private static int PreviousWordStart(string value, int index)
    {
        while (index > 0 && PartAt(value, PreviousCharacter(value, index)) == TextPart.Space)
            index = PreviousCharacter(value, index);

        if (index == 0)
            return index;

        var part = PartAt(value, PreviousCharacter(value, index));
        while (index > 0 && PartAt(value, PreviousCharacter(value, index)) == part)
            index = PreviousCharacter(value, index);

        return index;
    }

    /// <summary>
    /// Skips the run under the index, then any spaces after it. For "foo.bar" with the index at 0,
    /// it stops at 3 on the '.', so "foo" is deleted.
    /// </summary>
    private static int NextWordStart(string value, int index)
    {
        if (index == value.Length)
            return index;

        var part = PartAt(value, index);
        while (index < value.Length && PartAt(value, index) == part)
            index = NextCharacter(value, index);

        while (index < value.Length && PartAt(value, index) == TextPart.Space)
            index = NextCharacter(value, index);

        return index;
    }

    private static TextPart PartAt(string value, int index)
    {
        if (char.IsWhiteSpace(value, index))
            return TextPart.Space;

        var category = CharUnicodeInfo.GetUnicodeCategory(value, index);
        // Combining marks and connector punctuation such as '_' count as word characters, so they
        // join the letters next to them.
        return char.IsLetterOrDigit(value, index) ||
               category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or
               UnicodeCategory.EnclosingMark or UnicodeCategory.ConnectorPunctuation
            ? TextPart.Word
            : TextPart.Symbol;
    }

    private static int PreviousCharacter(string value, int index)
    {
        // Steps back two code units when the two before the index form a surrogate pair, so a pair
        // is never split.
        return index > 1 && char.IsSurrogatePair(value, index - 2) ? index - 2 : index - 1;
    }

    private static int NextCharacter(string value, int index)
    {
        return index + 1 < value.Length && char.IsSurrogatePair(value, index) ? index + 2 : index + 1;
    }

    private enum TextPart
    {
        Space,
        Word,
        Symbol
    }
}
