// Stand-in for Unity's Localization package: locales, string tables per locale with shared keys,
// and localized strings resolved in the selected locale. It is not Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) => Code = code;
        public string Code { get; }
        public CultureInfo CultureInfo => new(Code);
    }

    public class Locale
    {
        public LocaleIdentifier Identifier { get; private set; }
        public static Locale CreateLocale(string code) => new() { Identifier = new LocaleIdentifier(code) };
    }

    public class LocalizedString
    {
        public LocalizedString(string tableReference, TableEntryReference entryReference)
        {
            TableReference = tableReference;
            TableEntryReference = entryReference;
        }

        public string TableReference { get; }
        public TableEntryReference TableEntryReference { get; }
        public bool IsEmpty => string.IsNullOrEmpty(TableReference) || TableEntryReference.ReferenceType == TableEntryReference.Type.Empty;

        /// <summary>
        /// A missing table or entry gives an empty string here; Unity's default missing-translation
        /// setting gives a message naming the key instead.
        /// </summary>
        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetTable(TableReference)?.GetValue(TableEntryReference) ?? "";
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        private static Locale _selectedLocale;

        public static event Action<Locale> SelectedLocaleChanged;

        public static Locale SelectedLocale
        {
            get => _selectedLocale;
            set
            {
                _selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        public static LocalizedStringDatabase StringDatabase { get; set; } = new();
    }

    public class LocalizedStringDatabase
    {
        private readonly List<StringTable> _tables = new();

        public void AddTable(StringTable table) => _tables.Add(table);

        /// <summary>The table of that collection in the selected locale.</summary>
        public StringTable GetTable(string tableReference) => _tables.Find(table => table.TableCollectionName == tableReference
            && table.LocaleIdentifier.Code == LocalizationSettings.SelectedLocale?.Identifier.Code);
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableEntryReference
    {
        public enum Type { Empty, Name, Id }
        public Type ReferenceType { get; private set; }
        public string Key { get; private set; }
        public long KeyId { get; private set; }

        public static implicit operator TableEntryReference(string key) => new() { ReferenceType = Type.Name, Key = key };
        public static implicit operator TableEntryReference(long keyId) => new() { ReferenceType = Type.Id, KeyId = keyId };
    }

    /// <summary>The keys of a table collection and their ids, shared by its tables of every locale.</summary>
    public class SharedTableData
    {
        private readonly List<string> _keys = new();

        public long GetId(string key, bool addNewKey = false)
        {
            if (addNewKey && !_keys.Contains(key))
                _keys.Add(key);
            // Key ids here are positions counted from 1, so an unknown key gives 0; Unity draws
            // its ids from a key generator.
            return _keys.IndexOf(key) + 1;
        }

        public string GetKey(long id) => id > 0 && id <= _keys.Count ? _keys[(int)id - 1] : null;
    }

    public class StringTable
    {
        private readonly Dictionary<long, string> _values = new();

        public StringTable(string tableCollectionName, LocaleIdentifier localeIdentifier, SharedTableData sharedData)
        {
            TableCollectionName = tableCollectionName;
            LocaleIdentifier = localeIdentifier;
            SharedData = sharedData;
        }

        public string TableCollectionName { get; }
        public LocaleIdentifier LocaleIdentifier { get; }
        public SharedTableData SharedData { get; }

        public void AddEntry(string key, string value) => _values[SharedData.GetId(key, true)] = value;

        public string GetValue(TableEntryReference entry) =>
            _values.TryGetValue(entry.ReferenceType == TableEntryReference.Type.Id ? entry.KeyId : SharedData.GetId(entry.Key), out var value)
                ? value
                : null;
    }
}
